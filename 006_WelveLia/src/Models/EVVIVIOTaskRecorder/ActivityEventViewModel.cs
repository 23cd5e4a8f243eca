/*
 * A batch of activity view models paired with a total count.
 */
using WelveLia.ViewModels.TaskRecorder;
using System.Collections.Generic;

namespace WelveLia.Models.EVVIVIOTaskRecorder
{
    public class ActivityEventViewModel
    {
      public IEnumerable<ActivityDimensionalViewModel> Data { get; set; }
      public int TotalCount { get; set; }
    }


}

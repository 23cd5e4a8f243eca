using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace WelveLia.InputModels.Approvals
{
    /// <summary>
    /// Order runs from 1 to 65535, so 0, which is also its value when omitted, fails. Deputies may
    /// be null.
    /// </summary>
    public class ApproverRequest
    {
        /// <summary>
        /// Идентификатор согласующего
        /// </summary>
        [Required]
        public Guid Id { get; set; }

        /// <summary>
        /// Порядок согласования
        /// </summary>
        [Required]
        [Range(1, ushort.MaxValue, ErrorMessage = "Значение должно быть от 1")]
        public ushort Order { get; set; }

        /// <summary>
        /// Идентификаторы заменяющих
        /// </summary>
        public List<Guid>? Deputies { get; set; }
    }
}

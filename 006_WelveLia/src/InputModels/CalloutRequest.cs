/*
 * Mutable request describing a positioned, sized item tied to a process and its version, exposed
 * through IResourceRequest.
 */
using System;
using System.Collections.Generic;
using WelveLia.Domain.Common.Interfaces;

namespace WelveLia.InputModels
{
    public class CalloutRequest : IResourceRequest
    {
        public Guid? Id { get; set; }
        public Guid? GroupId { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public Guid ProcessId { get; set; }
        public int ProcessVersion { get; set; }
        public string Value { get; set; }
        public List<int> ProcessTemplateIds { get; set; }
        public int Type { get; set; }

        /// <summary>
        /// The resource Id is the process Id, not the item's own nullable Id, so any per-resource
        /// handling groups requests by process.
        /// </summary>
        public string GetResourceId() => ProcessId.ToString();
    }
}

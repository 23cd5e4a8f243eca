/*
 * Plain request shapes for chat exchanges with an AI model: a message sent in a dialog, a reload
 * against a numeric vendor, and a summarize request. Message and reload requests share
 * QueryContextRequest, a free-form type string and body string added to the query. No validation
 * is defined here.
 */
using WelveLia.ViewModels.Map;
using System;
using System.Collections.Generic;

namespace WelveLia.InputModels
{
    public class ChatAiRequestMessage
    {
        public string DialogId { get; set; }
        public int ModelId { get; set; }
        public string Query { get; set; }
        public QueryContextRequest Context { get; set; }
    }

    public class QueryContextRequest
    {
        public string Type { get; set; }
        public string Body { get; set; }
    }

    public class ChatAiReloadRequest
    {
        public int Vendor { get; set; }

        public string Query { get; set; }

        public QueryContextRequest Context { get; set; }
    }

    public class ChatAiSummarizeRequest
    {
        public Guid ParentId { get; set; }

        public int ParentVersion { get; set; }

        /// <summary>
        /// Nodes are passed as view models, alongside the parent Id and version they belong to.
        /// </summary>
        public IEnumerable<NodeViewModel> SelectedNodes { get; set; }
    }
}

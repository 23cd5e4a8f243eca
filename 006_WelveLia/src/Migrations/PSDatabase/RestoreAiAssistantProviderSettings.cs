/*
 * Holds, as raw string literals, the JSON for two settings groups of this migration, one for
 * completion and one for embedding providers. Each literal is a single object with type "group", a
 * title, and a settings map whose keys name the fields. Every field object carries a type, an
 * empty string value and a display title, so all fields start blank. Fields typed "password" and
 * "number" still hold an empty string rather than a masked value or zero.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    public partial class RestoreAiAssistantProviderSettings : Migration
    {
        // ----------------------------------------------------------------
        // Group JSON literals — one source of truth per group block.
        // ----------------------------------------------------------------


        private const string CompletionGroup = """
            {
              "type": "group",
              "title": "Completion",
              "settings": {
                "Provider": {"type": "string", "value": "", "title": "Provider"},
                "Endpoint": {"type": "string", "value": "", "title": "Endpoint"},
                "ModelID": {"type": "string", "value": "", "title": "Model ID"},
                "ApiKey": {"type": "password", "value": "", "title": "API Key"},
                "MaxTokens": {"type": "number", "value": "", "title": "Max Tokens"},
                "TimeoutMs": {"type": "number", "value": "", "title": "Timeout Ms"},
                "ClientId": {"type": "string", "value": "", "title": "Client Id"},
                "ClientSecret": {"type": "password", "value": "", "title": "Client Secret"},
                "Scope": {"type": "string", "value": "", "title": "Scope"},
                "MaxOutputTokens": {"type": "number", "value": "", "title": "Max Output Tokens"}
              }
            }
            """;

        /// <summary>
        /// Shares the Provider, Endpoint, ModelID and ApiKey fields with the completion group but
        /// has only five fields. Dimensions takes the place of the token, timeout and client
        /// credential fields.
        /// </summary>
        private const string EmbeddingGroup = """
            {
              "type": "group",
              "title": "Embedding",
              "settings": {
                "Provider": {"type": "string", "value": "", "title": "Provider"},
                "Endpoint": {"type": "string", "value": "", "title": "Endpoint"},
                "ModelID": {"type": "string", "value": "", "title": "Model ID"},
                "ApiKey": {"type": "password", "value": "", "title": "API Key"},
                "Dimensions": {"type": "number", "value": "", "title": "Dimensions"}
              }
            }
            """;
    }
}

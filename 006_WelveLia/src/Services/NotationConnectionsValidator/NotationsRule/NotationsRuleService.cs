/*
 * Loads the ArchiMate connection rules from CSV files and keeps them in memory for later calls.
 * GetArchiMateRules reads all eleven files concurrently through LoadConnectionDataFromCsvAsync,
 * which turns each file's header into a node-type index and each later row into a bit row of
 * allowed targets. The per-file matrices are keyed by relationship name, but only one node-type
 * index is kept, so every file needs the same header.
 */
using System.Collections;
using System.Collections.Generic;
using NReco.Csv;
using WelveLia.Services.NotationConnectionsValidator.NotationsRule.Models;
using WelveLia.Shared;

namespace WelveLia.Services.NotationConnectionsValidator.NotationsRule;

public sealed class NotationsRuleService
{
     /// <summary>
     /// Stays null until a full load succeeds; from then on the same object is returned and the
     /// files are not read again.
     /// </summary>
     private NotationRuleField? ArchiMateRules { get; set; }

     public async Task<NotationRuleField> GetArchiMateRules(CancellationToken ct)
     {
         if (ArchiMateRules is not null)
             return ArchiMateRules;

         var paths = new Dictionary<string, string>
         {
             { "Composition"  , "wwwroot/NotationRules/ArchiMate/ArchiMateComposition.csv"  },
             { "Aggregation"  , "wwwroot/NotationRules/ArchiMate/ArchiMateAggregation.csv"  },
             { "Flow"         , "wwwroot/NotationRules/ArchiMate/ArchiMateFlow.csv"         },
             { "Influence"    , "wwwroot/NotationRules/ArchiMate/ArchiMateInfluence.csv"    },
             { "Serving"      , "wwwroot/NotationRules/ArchiMate/ArchiMateServing.csv"      },
             { "Access"       , "wwwroot/NotationRules/ArchiMate/ArchiMateAccess.csv"       },
             { "Assignment"   , "wwwroot/NotationRules/ArchiMate/ArchiMateAssignment.csv"   },
             { "Realization"  , "wwwroot/NotationRules/ArchiMate/ArchiMateRealization.csv"  },
             { "Specialization", "wwwroot/NotationRules/ArchiMate/ArchiMateSpecialization.csv" },
             { "Trigger"      , "wwwroot/NotationRules/ArchiMate/ArchiMateTrigger.csv"      },
             { "Association"  , "wwwroot/NotationRules/ArchiMate/ArchiMateAssociation.csv"  },
         };

         var tasks = new List<Task<(BitArray[] connectionFromTypes, Dictionary<string, int> nodeTypesIndex, string connectionType)>>();

         foreach (var (type, path) in paths)
         {
             tasks.Add(LoadConnectionDataFromCsvAsync(path, type, ct));
         }

         // If any file is missing or the token is cancelled, WhenAll rethrows, nothing is cached,
         // and the next call retries the whole load.
         var results = await Task.WhenAll(tasks);

         Dictionary<string, BitArray[]> connectionsRuleMatrix = new Dictionary<string, BitArray[]>();

         foreach (var (connectionFromTypes, nodeTypesIndex, connectionType) in results)
         {
             // The map keys are distinct, so each of the eleven relationship names gets its own
             // entry.
             connectionsRuleMatrix.TryAdd(connectionType, connectionFromTypes);
         }

         // Only the first result's header index is kept, so lookups are correct for another file
         // only if its header has the same column order.
         ArchiMateRules = new NotationRuleField
         {
             ConnectionsRuleMatrix = connectionsRuleMatrix,
             NodeTypesIndex = results.FirstOrDefault().nodeTypesIndex
         };

         return ArchiMateRules;
     }

     private async Task<(BitArray[] connectionFromTypes, Dictionary<string, int> nodeTypesIndex, string connectionType)> LoadConnectionDataFromCsvAsync(string filePath, string connectionType, CancellationToken ct)
     {
         await using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
         await using var bufferedStream = new BufferedStream(fileStream);
         using var streamReader = new StreamReader(bufferedStream);
         var csv = new CsvReader(streamReader, ",");

         var components = new List<BitArray>();
         var nodeTypeIndex = new Dictionary<string, int>();

         while (csv.Read())
         {
             // Cancellation is checked once per row.
             ct.ThrowIfCancellationRequested();

             var countColumns = csv.FieldsCount;
             if (countColumns == 0)
                 continue;

             // The first row that has fields is treated as the header: each name maps to its
             // column position, and a repeated name keeps its first position.
             if (nodeTypeIndex.Count == 0)
             {
                 for (var i = 0; i < countColumns; i++)
                     nodeTypeIndex.TryAdd(csv[i], i);
                 continue;
             }

             var connection = new BitArray(countColumns);
             for (var columnIndex = 0; columnIndex < countColumns; columnIndex++)
                 connection[columnIndex] = csv[columnIndex] == "1";

             components.Add(connection);
         }

         var connectionFromTypes = new BitArray[components.Count];
         for (var i = 0; i < components.Count; i++)
             connectionFromTypes[i] = components[i];

         return (connectionFromTypes, nodeTypeIndex, connectionType);
     }
}

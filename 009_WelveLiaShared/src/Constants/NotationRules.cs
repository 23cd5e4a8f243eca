/*
 * Builds the notation rule tables as dictionaries keyed by element type names: placement and
 * validation rules (NodeRule), quick-creation follow-on types, type replacements, and connection
 * rules (NodeConnectionRule). Each public method builds its whole result from scratch on every
 * call, so callers get independent objects. Type names come from the groups in
 * NotationElements.BpmnElements plus literal names. GetNodePlacementRules first inserts entries
 * with Dictionary.Add and then merges flags through AddNewRule, which extends an entry or creates
 * a bare one. That order matters: a later Add on a name AddNewRule has already created would
 * throw.
 */
using WelveLia.Shared.Enums;
using WelveLia.Shared.Models;

namespace WelveLia.Shared.Constants;

/// <summary>
/// Holds no state apart from the PROCESS_DIAGRAM constant. No table is cached, so every call pays
/// the full construction cost and returns a new object graph that the caller may change freely.
/// </summary>
public static class NotationRules
{
   /// <summary>
   /// Key for the diagram root entry, used by both the placement table and the connection table.
   /// Both builders read this one constant, so a lookup for the top level finds a matching entry in
   /// either table.
   /// </summary>
   private const string PROCESS_DIAGRAM = "undefined";

   /// <summary>
   /// PlacementRules inside each NodeRule is keyed by an integer. Key 0 holds the dictionary built
   /// as insideElements and key 1 the one built as boundaryElements. Every value is a
   /// default-constructed PlacementOptions, so as built these tables differ only in which names
   /// they contain. The Rules list collects NotationRuleType flags: some are seeded in the
   /// initializers below and the rest are merged by the AddNewRule passes near the end.
   /// </summary>
   public static Dictionary<string, NodeRule> GetNodePlacementRules()
   {
      // Names must be unique here. Each direct Add throws ArgumentException on a repeated key, and
      // this is what fixes the order of the steps below.
      var rules = new Dictionary<string, NodeRule>();

      // Union drops names found in more than one of the four groups. ToList materializes the
      // result once, so every container section below reuses the same list. Each section adds
      // these names into its own dictionary with Add. A name in this list must therefore not also
      // appear in that section's literal list, or construction fails.
      var potentialInternalElements = NotationElements.BpmnElements.GatewayElements
         .Union(NotationElements.BpmnElements.TaskElements)
         .Union(NotationElements.BpmnElements.SubProcessesElements)
         .Union(NotationElements.BpmnElements.ArtefactElementsWithoutGroup)
         .ToList();
      {
         // The bare braces around each container section scope its locals, which lets every
         // section declare its own insideElements without a name clash. For the diagram root, the
         // literal list holds seven start variants, fourteen intermediate variants, eight end
         // variants and group_none. Pool types and the shared internal list are appended after.
         var insideElements = new Dictionary<string, PlacementOptions>
         {
            { "start_event_none", new PlacementOptions{} },
            { "start_event_message", new PlacementOptions{} },
            { "start_event_timer", new PlacementOptions{} },
            { "start_event_condition", new PlacementOptions{} },
            { "start_event_signal", new PlacementOptions{} },
            { "start_event_complex", new PlacementOptions{} },
            { "start_event_parallel_complex", new PlacementOptions{} },

            { "intermediate_event_catch_none", new PlacementOptions{} },
            { "intermediate_event_catch_message", new PlacementOptions{} },
            { "intermediate_event_catch_timer", new PlacementOptions{} },
            { "intermediate_event_catch_condition", new PlacementOptions{} },
            { "intermediate_event_catch_link", new PlacementOptions{} },
            { "intermediate_event_catch_signal", new PlacementOptions{} },
            { "intermediate_event_catch_complex", new PlacementOptions{} },
            { "intermediate_event_catch_parallel_complex", new PlacementOptions{} },
            { "intermediate_event_throw_compensation", new PlacementOptions{} },
            { "intermediate_event_throw_link", new PlacementOptions{} },
            { "intermediate_event_throw_escalation", new PlacementOptions{} },
            { "intermediate_event_throw_message", new PlacementOptions{} },
            { "intermediate_event_throw_signal", new PlacementOptions{} },
            { "intermediate_event_throw_complex", new PlacementOptions{} },

            { "end_event_none", new PlacementOptions{} },
            { "end_event_message", new PlacementOptions{} },
            { "end_event_escalation", new PlacementOptions{} },
            { "end_event_error", new PlacementOptions{} },
            { "end_event_compensation", new PlacementOptions{} },
            { "end_event_signal", new PlacementOptions{} },
            { "end_event_terminate", new PlacementOptions{} },
            { "end_event_complex", new PlacementOptions{} },

            {"group_none", new PlacementOptions{}}
         };
         // Only the diagram root table receives the pool type names; none of the container
         // dictionaries below includes them. ToList makes a List so that List.ForEach is
         // available.
         NotationElements.BpmnElements.PoolElements.ToList().ForEach(elem =>
         {
            // Add is used rather than the indexer. A pool name that repeats a literal key above
            // fails here with ArgumentException instead of silently replacing the entry.
            insideElements.Add(elem, new PlacementOptions { });
         });
         // Internal elements are appended after the pools. A name present in both the pool group
         // and the internal list would fail on this second Add.
         potentialInternalElements.ForEach(elem =>
         {
            insideElements.Add(elem, new PlacementOptions { });
         });

         // The root sets only key 0. It has no boundary table under key 1, and its Rules is not
         // set here.
         var processDiagramRule = new NodeRule
         {
            PlacementRules = new Dictionary<int, Dictionary<string, PlacementOptions>>
            {
               {
                  0,
                  insideElements
               },
            }
         };

         // Added before any AddNewRule pass, so this key is always a direct entry. The group_none
         // entry that follows is also direct, and its only property is external placement.
         rules.Add(PROCESS_DIAGRAM, processDiagramRule);
      }

      // Group
      rules.Add("group_none", new NodeRule() { IsExternalPlacementAllowed = true });

      // road
      {
         // Roads accept the same start, intermediate and end variants as the root, plus both road
         // types themselves, so one road type may be listed inside another. Pool types and
         // group_none are not in this list.
         var insideElements = new Dictionary<string, PlacementOptions>
         {
            { "start_event_none", new PlacementOptions{} },
            { "start_event_message", new PlacementOptions{} },
            { "start_event_timer", new PlacementOptions{} },
            { "start_event_condition", new PlacementOptions{} },
            { "start_event_signal", new PlacementOptions{} },
            { "start_event_complex", new PlacementOptions{} },
            { "start_event_parallel_complex", new PlacementOptions{} },

            { "intermediate_event_catch_none", new PlacementOptions{} },
            { "intermediate_event_catch_message", new PlacementOptions{} },
            { "intermediate_event_catch_timer", new PlacementOptions{} },
            { "intermediate_event_catch_condition", new PlacementOptions{} },
            { "intermediate_event_catch_link", new PlacementOptions{} },
            { "intermediate_event_catch_signal", new PlacementOptions{} },
            { "intermediate_event_catch_complex", new PlacementOptions{} },
            { "intermediate_event_catch_parallel_complex", new PlacementOptions{} },
            { "intermediate_event_throw_message", new PlacementOptions{} },
            { "intermediate_event_throw_escalation", new PlacementOptions{} },
            { "intermediate_event_throw_link", new PlacementOptions{} },
            { "intermediate_event_throw_compensation", new PlacementOptions{} },
            { "intermediate_event_throw_signal", new PlacementOptions{} },
            { "intermediate_event_throw_complex", new PlacementOptions{} },

            { "end_event_none", new PlacementOptions{} },
            { "end_event_message", new PlacementOptions{} },
            { "end_event_escalation", new PlacementOptions{} },
            { "end_event_error", new PlacementOptions{} },
            { "end_event_compensation", new PlacementOptions{} },
            { "end_event_signal", new PlacementOptions{} },
            { "end_event_terminate", new PlacementOptions{} },
            { "end_event_complex", new PlacementOptions{} },

            {"verticalRoad", new PlacementOptions{}},
            {"horizontalRoad", new PlacementOptions{}},
         };
         // The same shared internal list as the root. An overlap with the literal keys, including
         // the two road names, would throw here.
         potentialInternalElements.ForEach(elem =>
         {
            insideElements.Add(elem, new PlacementOptions { });
         });

         // horizontalRoad and verticalRoad get the very same insideElements instance under key 0.
         // A later change made through one road's table therefore shows up in the other's. Neither
         // entry seeds Rules.
         rules.Add("horizontalRoad", new NodeRule
         {
            PlacementRules = new Dictionary<int, Dictionary<string, PlacementOptions>>
            {
               {
                  0,
                  insideElements
               },
            },
            IsExternalPlacementAllowed = true
         });

         // The same placement dictionary as horizontalRoad; only the key differs. Both road
         // entries also allow external placement.
         rules.Add("verticalRoad", new NodeRule
         {
            PlacementRules = new Dictionary<int, Dictionary<string, PlacementOptions>>
            {
               {
                  0,
                  insideElements
               },
            },
            IsExternalPlacementAllowed = true
         });
      }

      // sub-process
      {
         // Unlike the root and road lists, start_event_none is the only start variant listed
         // inside a sub-process. The fourteen intermediate and eight end variants match the road
         // list.
         var insideElements = new Dictionary<string, PlacementOptions>
         {
           { "start_event_none", new PlacementOptions{} },

            { "intermediate_event_catch_none", new PlacementOptions{} },
            { "intermediate_event_catch_message", new PlacementOptions{} },
            { "intermediate_event_catch_timer", new PlacementOptions{} },
            { "intermediate_event_catch_condition", new PlacementOptions{} },
            { "intermediate_event_catch_link", new PlacementOptions{} },
            { "intermediate_event_catch_signal", new PlacementOptions{} },
            { "intermediate_event_catch_complex", new PlacementOptions{} },
            { "intermediate_event_catch_parallel_complex", new PlacementOptions{} },
            { "intermediate_event_throw_message", new PlacementOptions{} },
            { "intermediate_event_throw_escalation", new PlacementOptions{} },
            { "intermediate_event_throw_link", new PlacementOptions{} },
            { "intermediate_event_throw_compensation", new PlacementOptions{} },
            { "intermediate_event_throw_signal", new PlacementOptions{} },
            { "intermediate_event_throw_complex", new PlacementOptions{} },

            { "end_event_none", new PlacementOptions{} },
            { "end_event_message", new PlacementOptions{} },
            { "end_event_escalation", new PlacementOptions{} },
            { "end_event_error", new PlacementOptions{} },
            { "end_event_compensation", new PlacementOptions{} },
            { "end_event_signal", new PlacementOptions{} },
            { "end_event_terminate", new PlacementOptions{} },
            { "end_event_complex", new PlacementOptions{} },
         };
         // Appends the shared internal list. Because that list includes the sub-process group,
         // sub-process types are listed as allowed inside a sub-process, and transaction and event
         // sub-process tables get the same names below.
         potentialInternalElements.ForEach(elem =>
         {
            insideElements.Add(elem, new PlacementOptions { });
         });

         // The boundary set: ten interrupting boundary variants and seven non-interrupting ones.
         // boundary_event_cancel is not among them; the transaction set below adds it.
         var boundaryElements = new Dictionary<string, PlacementOptions>
         {
            {"boundary_event_none", new PlacementOptions{}},
            {"boundary_event_message", new PlacementOptions{}},
            {"boundary_event_timer", new PlacementOptions{}},
            {"boundary_event_escalation", new PlacementOptions{}},
            {"boundary_event_condition", new PlacementOptions{}},
            {"boundary_event_error", new PlacementOptions{}},
            {"boundary_event_signal", new PlacementOptions{}},
            {"boundary_event_compensation", new PlacementOptions{}},
            {"boundary_event_complex", new PlacementOptions{}},
            {"boundary_event_parallel_complex", new PlacementOptions{}},

            {"boundary_non_interrupting_event_message", new PlacementOptions{}},
            {"boundary_non_interrupting_event_timer", new PlacementOptions{}},
            {"boundary_non_interrupting_event_escalation", new PlacementOptions{}},
            {"boundary_non_interrupting_event_condition", new PlacementOptions{}},
            {"boundary_non_interrupting_event_signal", new PlacementOptions{}},
            {"boundary_non_interrupting_event_complex", new PlacementOptions{}},
            {"boundary_non_interrupting_event_parallel_complex", new PlacementOptions{}}
         };

         // Rules starts with ImplicitSplitsFlow. The later pass over notAllowOutFlowFromBoundary
         // names sub_process again, and AddNewRule's Contains check keeps the flag from appearing
         // twice in this list.
         rules.Add("sub_process", new NodeRule
         {
            Rules = [NotationRuleType.ImplicitSplitsFlow],
            PlacementRules = new Dictionary<int, Dictionary<string, PlacementOptions>>
            {
               {
                  0,
                  insideElements
               },
               {
                  1,
                  boundaryElements
               }
            }
         });

         // A separate dictionary holding the same seventeen names as the expanded sub-process
         // boundary set, so either can be edited without touching the other.
         var boundaryCollapsedElements = new Dictionary<string, PlacementOptions>
         {
            {"boundary_event_none", new PlacementOptions{}},
            {"boundary_event_message", new PlacementOptions{}},
            {"boundary_event_timer", new PlacementOptions{}},
            {"boundary_event_escalation", new PlacementOptions{}},
            {"boundary_event_condition", new PlacementOptions{}},
            {"boundary_event_error", new PlacementOptions{}},
            {"boundary_event_signal", new PlacementOptions{}},
            {"boundary_event_compensation", new PlacementOptions{}},
            {"boundary_event_complex", new PlacementOptions{}},
            {"boundary_event_parallel_complex", new PlacementOptions{}},

            {"boundary_non_interrupting_event_message", new PlacementOptions{}},
            {"boundary_non_interrupting_event_timer", new PlacementOptions{}},
            {"boundary_non_interrupting_event_escalation", new PlacementOptions{}},
            {"boundary_non_interrupting_event_condition", new PlacementOptions{}},
            {"boundary_non_interrupting_event_signal", new PlacementOptions{}},
            {"boundary_non_interrupting_event_complex", new PlacementOptions{}},
            {"boundary_non_interrupting_event_parallel_complex", new PlacementOptions{}}
         };

         // The collapsed form registers only key 1. With no key 0 at all, it differs structurally
         // from a task, whose key 0 is present but empty. Its Rules is seeded with
         // ImplicitSplitsFlow as well.
         rules.Add("sub_process_collapsed", new NodeRule
         {
            Rules = [NotationRuleType.ImplicitSplitsFlow],
            PlacementRules = new Dictionary<int, Dictionary<string, PlacementOptions>>
            {
               {
                  1,
                  boundaryCollapsedElements
               }
            }
         });
      }

      // call-activity
      {
         // The call activity boundary set has the same seventeen names as the sub-process set,
         // held in its own instance.
         var boundaryElements = new Dictionary<string, PlacementOptions>
         {
            {"boundary_event_none", new PlacementOptions{}},
            {"boundary_event_message", new PlacementOptions{}},
            {"boundary_event_timer", new PlacementOptions{}},
            {"boundary_event_escalation", new PlacementOptions{}},
            {"boundary_event_condition", new PlacementOptions{}},
            {"boundary_event_error", new PlacementOptions{}},
            {"boundary_event_signal", new PlacementOptions{}},
            {"boundary_event_compensation", new PlacementOptions{}},
            {"boundary_event_complex", new PlacementOptions{}},
            {"boundary_event_parallel_complex", new PlacementOptions{}},

            {"boundary_non_interrupting_event_message", new PlacementOptions{}},
            {"boundary_non_interrupting_event_timer", new PlacementOptions{}},
            {"boundary_non_interrupting_event_escalation", new PlacementOptions{}},
            {"boundary_non_interrupting_event_condition", new PlacementOptions{}},
            {"boundary_non_interrupting_event_signal", new PlacementOptions{}},
            {"boundary_non_interrupting_event_complex", new PlacementOptions{}},
            {"boundary_non_interrupting_event_parallel_complex", new PlacementOptions{}}
         };

         // Rules starts as an empty list, not unset. callActivity is named literally in both the
         // ImplicitSplitsFlow pass and the DoNotJoinIncomingFlows pass, so AddNewRule appends at
         // least those two flags, in that order.
         rules.Add("callActivity", new NodeRule
         {
            Rules = [],
            PlacementRules = new Dictionary<int, Dictionary<string, PlacementOptions>>
            {
               {
                  1,
                  boundaryElements
               }
            }
         });
      }

      // event-sub-process
      {
         // Accepts start_event_none, nine interrupting start variants and seven non-interrupting
         // ones. The non-interrupting group has no error or compensation entry. The intermediate
         // and end lists match the sub-process list.
         var insideElements = new Dictionary<string, PlacementOptions>
         {
            {"start_event_none", new PlacementOptions{}},

            {"start_interrupting_event_message", new PlacementOptions{}},
            {"start_interrupting_event_timer", new PlacementOptions{}},
            {"start_interrupting_event_condition", new PlacementOptions{}},
            {"start_interrupting_event_signal", new PlacementOptions{}},
            {"start_interrupting_event_error", new PlacementOptions{}},
            {"start_interrupting_event_escalation", new PlacementOptions{}},
            {"start_interrupting_event_compensation", new PlacementOptions{}},
            {"start_interrupting_event_complex", new PlacementOptions{}},
            {"start_interrupting_event_parallel_complex", new PlacementOptions{}},

            {"start_non_interrupting_event_message", new PlacementOptions{}},
            {"start_non_interrupting_event_timer", new PlacementOptions{}},
            {"start_non_interrupting_event_condition", new PlacementOptions{}},
            {"start_non_interrupting_event_signal", new PlacementOptions{}},
            {"start_non_interrupting_event_escalation", new PlacementOptions{}},
            {"start_non_interrupting_event_complex", new PlacementOptions{}},
            {"start_non_interrupting_event_parallel_complex", new PlacementOptions{}},

            { "intermediate_event_catch_none", new PlacementOptions{} },
            { "intermediate_event_catch_message", new PlacementOptions{} },
            { "intermediate_event_catch_timer", new PlacementOptions{} },
            { "intermediate_event_catch_condition", new PlacementOptions{} },
            { "intermediate_event_catch_link", new PlacementOptions{} },
            { "intermediate_event_catch_signal", new PlacementOptions{} },
            { "intermediate_event_catch_complex", new PlacementOptions{} },
            { "intermediate_event_catch_parallel_complex", new PlacementOptions{} },
            { "intermediate_event_throw_message", new PlacementOptions{} },
            { "intermediate_event_throw_escalation", new PlacementOptions{} },
            { "intermediate_event_throw_link", new PlacementOptions{} },
            { "intermediate_event_throw_compensation", new PlacementOptions{} },
            { "intermediate_event_throw_signal", new PlacementOptions{} },
            { "intermediate_event_throw_complex", new PlacementOptions{} },

            { "end_event_none", new PlacementOptions{} },
            { "end_event_message", new PlacementOptions{} },
            { "end_event_escalation", new PlacementOptions{} },
            { "end_event_error", new PlacementOptions{} },
            { "end_event_compensation", new PlacementOptions{} },
            { "end_event_signal", new PlacementOptions{} },
            { "end_event_terminate", new PlacementOptions{} },
            { "end_event_complex", new PlacementOptions{} },
         };
         // Same shared internal list. Any overlap with the interrupting or non-interrupting start
         // names written above would throw.
         potentialInternalElements.ForEach(elem =>
         {
            insideElements.Add(elem, new PlacementOptions { });
         });

         // Only key 0, with no boundary table, and Rules starts empty. The ImplicitStart and
         // ImplicitEnd passes below skip event_sub_process by name, so neither flag is merged into
         // this entry through the sub-process group.
         rules.Add("event_sub_process", new NodeRule
         {
            Rules = [],
            PlacementRules = new Dictionary<int, Dictionary<string, PlacementOptions>>
            {
               {
                  0,
                  insideElements
               }
            }
         });
      }

      // transaction
      {
         // The same list as inside a sub-process, with end_event_cancel added among the end
         // variants.
         var insideElements = new Dictionary<string, PlacementOptions>
         {
            { "start_event_none", new PlacementOptions { } },

            { "intermediate_event_catch_none", new PlacementOptions{} },
            { "intermediate_event_catch_message", new PlacementOptions{} },
            { "intermediate_event_catch_timer", new PlacementOptions{} },
            { "intermediate_event_catch_condition", new PlacementOptions{} },
            { "intermediate_event_catch_link", new PlacementOptions{} },
            { "intermediate_event_catch_signal", new PlacementOptions{} },
            { "intermediate_event_catch_complex", new PlacementOptions{} },
            { "intermediate_event_catch_parallel_complex", new PlacementOptions{} },
            { "intermediate_event_throw_message", new PlacementOptions{} },
            { "intermediate_event_throw_escalation", new PlacementOptions{} },
            { "intermediate_event_throw_link", new PlacementOptions{} },
            { "intermediate_event_throw_compensation", new PlacementOptions{} },
            { "intermediate_event_throw_signal", new PlacementOptions{} },
            { "intermediate_event_throw_complex", new PlacementOptions{} },

            { "end_event_none", new PlacementOptions{} },
            { "end_event_message", new PlacementOptions{} },
            { "end_event_escalation", new PlacementOptions{} },
            { "end_event_error", new PlacementOptions{} },
            { "end_event_cancel", new PlacementOptions{} },
            { "end_event_compensation", new PlacementOptions{} },
            { "end_event_signal", new PlacementOptions{} },
            { "end_event_terminate", new PlacementOptions{} },
            { "end_event_complex", new PlacementOptions{} },
         };
         // The one-line form does the same as the other sections: it appends each shared internal
         // name with Add.
         potentialInternalElements.ForEach(elem => { insideElements.Add(elem, new PlacementOptions { }); });

         // Eighteen names: the seventeen of the sub-process boundary set plus
         // boundary_event_cancel.
         var boundaryElements = new Dictionary<string, PlacementOptions>
         {
            { "boundary_event_none", new PlacementOptions { } },
            { "boundary_event_message", new PlacementOptions { } },
            { "boundary_event_timer", new PlacementOptions { } },
            { "boundary_event_escalation", new PlacementOptions { } },
            { "boundary_event_condition", new PlacementOptions { } },
            { "boundary_event_error", new PlacementOptions { } },
            { "boundary_event_cancel", new PlacementOptions { } },
            { "boundary_event_signal", new PlacementOptions { } },
            { "boundary_event_compensation", new PlacementOptions { } },
            { "boundary_event_complex", new PlacementOptions { } },
            { "boundary_event_parallel_complex", new PlacementOptions { } },

            { "boundary_non_interrupting_event_message", new PlacementOptions { } },
            { "boundary_non_interrupting_event_timer", new PlacementOptions { } },
            { "boundary_non_interrupting_event_escalation", new PlacementOptions { } },
            { "boundary_non_interrupting_event_condition", new PlacementOptions { } },
            { "boundary_non_interrupting_event_signal", new PlacementOptions { } },
            { "boundary_non_interrupting_event_complex", new PlacementOptions { } },
            { "boundary_non_interrupting_event_parallel_complex", new PlacementOptions { } }
         };

         // Shaped like sub_process: ImplicitSplitsFlow is seeded, and both key 0 and key 1 are
         // present.
         rules.Add("transaction", new NodeRule
         {
            Rules = [NotationRuleType.ImplicitSplitsFlow],
            PlacementRules = new Dictionary<int, Dictionary<string, PlacementOptions>>
            {
               {
                  0,
                  insideElements
               },
               {
                  1,
                  boundaryElements
               }
            }
         });
      }

      // Task
      {
         // An empty dictionary, so no type is listed under key 0 for any task. This one instance
         // is shared by every task entry created in the loop.
         var insideElements = new Dictionary<string, PlacementOptions>();

         // The same seventeen boundary names as the sub-process set, in one instance shared by all
         // task entries.
         var boundaryElements = new Dictionary<string, PlacementOptions>
         {
            {"boundary_event_none", new PlacementOptions{}},
            {"boundary_event_message", new PlacementOptions{}},
            {"boundary_event_timer", new PlacementOptions{}},
            {"boundary_event_escalation", new PlacementOptions{}},
            {"boundary_event_condition", new PlacementOptions{}},
            {"boundary_event_error", new PlacementOptions{}},
            { "boundary_event_signal", new PlacementOptions{} },
            {"boundary_event_compensation", new PlacementOptions{}},
            {"boundary_event_complex", new PlacementOptions{}},
            {"boundary_event_parallel_complex", new PlacementOptions{}},

            {"boundary_non_interrupting_event_message", new PlacementOptions{}},
            {"boundary_non_interrupting_event_timer", new PlacementOptions{}},
            {"boundary_non_interrupting_event_escalation", new PlacementOptions{}},
            {"boundary_non_interrupting_event_condition", new PlacementOptions{}},
            {"boundary_non_interrupting_event_signal", new PlacementOptions{}},
            {"boundary_non_interrupting_event_complex", new PlacementOptions{}},
            {"boundary_non_interrupting_event_parallel_complex", new PlacementOptions{}}
         };

         // One entry per task type. Every entry references the same two placement dictionaries.
         // The Rules collection expression is evaluated on each iteration, though, so each task
         // gets its own list. That matters because AddNewRule later changes Rules in place, one
         // task at a time.
         foreach (var element in NotationElements.BpmnElements.TaskElements)
         {
            // Throws if a task type name equals any key inserted above, such as a container, road
            // or the diagram root key.
            rules.Add(element, new NodeRule
            {
               Rules = [NotationRuleType.ImplicitSplitsFlow],
               PlacementRules = new Dictionary<int, Dictionary<string, PlacementOptions>>
               {
                  {
                     0,
                     insideElements
                  },
                  {
                     1,
                     boundaryElements
                  }
               }
            });
         }
      }

      // Tags boundary_event_none with an interrupting boundary function in Options. Its Rules is
      // not set here and is filled by AddNewRule later, which ends with
      // BoundaryEventMustBeExplicitlyDefined.
      rules.Add("boundary_event_none", new NodeRule
      {
         Options = new NodeOptions
         {
            EventFunction = EventFunction.BoundaryInterrupting
         }
      });

      // dataStorage and emptyPool only allow external placement. They carry no placement table and
      // no seeded flags.
      rules.Add("dataStorage", new NodeRule
      {
         IsExternalPlacementAllowed = true
      });

      // This is the last direct Add. Every later step goes through AddNewRule, which accepts names
      // that already have an entry.
      rules.Add("emptyPool", new NodeRule
      {
         IsExternalPlacementAllowed = true
      });


      // From here on, flags are merged rather than inserted. A name with no entry yet gets a new
      // NodeRule holding just this flag. Complex start and catch variants are grouped with the
      // message ones under RequireIncomingMessageFlow.
      AddNewRule("receiving_message_activity", NotationRuleType.RequireIncomingMessageFlow, rules);
      AddNewRule("start_event_message", NotationRuleType.RequireIncomingMessageFlow, rules);
      AddNewRule("start_event_complex", NotationRuleType.RequireIncomingMessageFlow, rules);
      AddNewRule("intermediate_event_catch_message", NotationRuleType.RequireIncomingMessageFlow, rules);
      AddNewRule("intermediate_event_catch_complex", NotationRuleType.RequireIncomingMessageFlow, rules);

      // The sending counterparts get RequireOutgoingMessageFlow: the sending activity, the
      // throwing message and complex intermediate events, and the message end event.
      AddNewRule("sending_message_activity", NotationRuleType.RequireOutgoingMessageFlow, rules);
      AddNewRule("intermediate_event_throw_message", NotationRuleType.RequireOutgoingMessageFlow, rules);
      AddNewRule("intermediate_event_throw_complex", NotationRuleType.RequireOutgoingMessageFlow, rules);
      AddNewRule("end_event_message", NotationRuleType.RequireOutgoingMessageFlow, rules);

      // Traced for gateway_xor: the first call creates or extends its entry with
      // LimitOutgoingEdgeWithoutLabel, and the second appends MarkedNodeWithUnmarkedEdge. The list
      // therefore ends this pair with those two flags in that order, before the gateway
      // ImplicitStart and ImplicitEnd flags are appended below.
      AddNewRule("gateway_xor", NotationRuleType.LimitOutgoingEdgeWithoutLabel, rules);
      AddNewRule("gateway_xor", NotationRuleType.MarkedNodeWithUnmarkedEdge, rules);
      // gateway_or gets the same two flags in the same order.
      AddNewRule("gateway_or", NotationRuleType.LimitOutgoingEdgeWithoutLabel, rules);
      AddNewRule("gateway_or", NotationRuleType.MarkedNodeWithUnmarkedEdge, rules);

      // Both link directions get the two link checks. The calls are independent of each other;
      // their order only sets the order of flags within each link entry's list.
      AddNewRule("intermediate_event_catch_link", NotationRuleType.UniqueLinkedEventLabels, rules);
      AddNewRule("intermediate_event_throw_link", NotationRuleType.UniqueLinkedEventLabels, rules);
      AddNewRule("intermediate_event_catch_link", NotationRuleType.RelatedLinksAreInDifferentPools, rules);
      AddNewRule("intermediate_event_throw_link", NotationRuleType.RelatedLinksAreInDifferentPools, rules);

      // ImplicitStart goes to gateways, to intermediate variants except the catching link, and to
      // end events, tasks and sub-processes except event_sub_process. A type named in several of
      // these groups still holds the flag once, because of the Contains check.
      foreach (var element in NotationElements.BpmnElements.GatewayElements)
      {
         AddNewRule(element, NotationRuleType.ImplicitStart, rules);
      }

      // The catching link is the one intermediate variant left out of ImplicitStart.
      foreach (var element in NotationElements.BpmnElements.IntermediateEventElements.Where(x => x != "intermediate_event_catch_link"))
      {
         AddNewRule(element, NotationRuleType.ImplicitStart, rules);
      }

      foreach (var element in NotationElements.BpmnElements.EndEventElements)
      {
         AddNewRule(element, NotationRuleType.ImplicitStart, rules);
      }

      // Task entries already exist from the task section, so this only appends to their own
      // per-task lists.
      foreach (var element in NotationElements.BpmnElements.TaskElements)
      {
         AddNewRule(element, NotationRuleType.ImplicitStart, rules);
      }

      // The filter keeps event_sub_process out of the ImplicitStart flags.
      foreach (var element in NotationElements.BpmnElements.SubProcessesElements.Where(x => x != "event_sub_process"))
      {
         AddNewRule(element, NotationRuleType.ImplicitStart, rules);
      }

      // ImplicitEnd goes to start events, tasks, gateways, sub-processes except event_sub_process,
      // and intermediate variants except the throwing link.
      foreach (var element in NotationElements.BpmnElements.StartEventElements)
      {
         AddNewRule(element, NotationRuleType.ImplicitEnd, rules);
      }

      foreach (var element in NotationElements.BpmnElements.TaskElements)
      {
         AddNewRule(element, NotationRuleType.ImplicitEnd, rules);
      }

      foreach (var element in NotationElements.BpmnElements.GatewayElements)
      {
         AddNewRule(element, NotationRuleType.ImplicitEnd, rules);
      }

      foreach (var element in NotationElements.BpmnElements.SubProcessesElements.Where(x => x != "event_sub_process"))
      {
         AddNewRule(element, NotationRuleType.ImplicitEnd, rules);
      }

      // Here the throwing link is the excluded intermediate variant, the counterpart of the
      // catching-link exclusion in the ImplicitStart pass.
      foreach (var element in NotationElements.BpmnElements.IntermediateEventElements.Where(x => x != "intermediate_event_throw_link"))
      {
         AddNewRule(element, NotationRuleType.ImplicitEnd, rules);
      }

      // Union removes names found in more than one of the three groups before the loop. AddNewRule
      // would ignore a repeat anyway.
      foreach (var element in NotationElements.BpmnElements.TaskElements
                  .Union(NotationElements.BpmnElements.EndEventElements)
                  .Union(NotationElements.BpmnElements.SubProcessesElements))
      {
         AddNewRule(element, NotationRuleType.UniqueLabelOneProcess, rules);
      }

      // Every name here gets ImplicitSplitsFlow: all task, intermediate and boundary variants, all
      // three start groups, and four container names written out. For entries seeded with the flag
      // (tasks, sub_process, sub_process_collapsed, transaction), nothing changes. callActivity
      // started with an empty list, so it gains the flag here.
      var notAllowOutFlowFromBoundary = NotationElements.BpmnElements.TaskElements
         .Union(NotationElements.BpmnElements.IntermediateEventElements)
         .Union(NotationElements.BpmnElements.BoundaryEventElements)
         .Union(NotationElements.BpmnElements.BoundaryNonInterruptingEventElements)
         .Union(NotationElements.BpmnElements.StartEventElements)
         .Union(NotationElements.BpmnElements.StartInterruptingEventElements)
         .Union(NotationElements.BpmnElements.StartNonInterruptingEventElements)
         .Union(new List<string> { "transaction", "sub_process", "sub_process_collapsed", "callActivity" });

      foreach (var element in notAllowOutFlowFromBoundary)
      {
         AddNewRule(element, NotationRuleType.ImplicitSplitsFlow, rules);
      }

      // DoNotJoinIncomingFlows goes to tasks and the same four container names. Traced for
      // sub_process: its list was seeded with ImplicitSplitsFlow, the split pass found that flag
      // and skipped it, and this pass appends DoNotJoinIncomingFlows after any flags the group
      // passes added in between.
      var notAllowJoinIncomingFlow = NotationElements.BpmnElements.TaskElements
         .Union(new List<string> { "transaction", "sub_process", "sub_process_collapsed", "callActivity" });

      foreach (var element in notAllowJoinIncomingFlow)
      {
         AddNewRule(element, NotationRuleType.DoNotJoinIncomingFlows, rules);
      }

      // start_event_none is the only name kept out of UnnamedElement; the Contains filter on this
      // array removes it.
      string[] excluded = new[] { "start_event_none" };
      // Every other event, task, sub-process and pool name gets UnnamedElement. A pool name with
      // no entry yet gets a new one holding only this flag.
      NotationElements.BpmnElements.EventElements
         .Union(NotationElements.BpmnElements.TaskElements)
         .Union(NotationElements.BpmnElements.SubProcessesElements)
         .Union(NotationElements.BpmnElements.PoolElements)
         .Where(x => !excluded.Contains(x))
         .ToList()
         .ForEach(name => AddNewRule(name, NotationRuleType.UnnamedElement, rules));

      // This flag goes on start_event_none's own entry, separate from its membership in the
      // container tables above.
      AddNewRule("start_event_none", NotationRuleType.EventSubProcessNotContainElement, rules);

      // The final merge. It lands on the entry inserted directly for boundary_event_none, which
      // now holds its Options from the initializer and its flags from the merge passes.
      AddNewRule("boundary_event_none", NotationRuleType.BoundaryEventMustBeExplicitlyDefined, rules);

      // A new dictionary on every call. Within one call, several entries share placement
      // dictionaries as described above, but nothing is shared with results from other calls.
      return rules;
   }

   /// <summary>
   /// Merges one flag into the entry for elementName, creating the entry when it is absent. Calling
   /// it twice with the same pair has the same effect as calling it once, since the second call
   /// finds the flag and does nothing. The order of calls with different flags sets the order of
   /// flags in Rules.
   /// </summary>
   private static void AddNewRule(string elementName, NotationRuleType ruleType, Dictionary<string, NodeRule> rules)
   {
      // When an entry exists, its Rules list is extended rather than replaced, so flags set by
      // initializers and earlier passes are kept.
      if (rules.TryGetValue(elementName, out var rule))
      {
         // Handles entries whose Rules was never set, such as group_none, dataStorage or
         // boundary_event_none, in case NodeRule leaves it null. Lists seeded with [] or a flag
         // are left as they are.
         rule.Rules ??= new List<NotationRuleType>();

         // Contains prevents a repeated flag when overlapping groups name the same element, as the
         // split pass does for sub_process.
         if (!rule.Rules.Contains(ruleType))
         {
            rule.Rules.Add(ruleType);
         }
      }
      else
      {
         // A created entry carries only Rules. PlacementRules, Options and
         // IsExternalPlacementAllowed keep their defaults, so such a type has no placement table
         // of its own.
         NodeRule newRule = new NodeRule
         {
            Rules = new List<NotationRuleType> { ruleType }
         };

         rules.Add(elementName, newRule);
      }
   }

   /// <summary>
   /// Maps every start, intermediate, boundary, task, sub-process and gateway type to the same four
   /// follow-on types: task, exclusive gateway, plain catching intermediate event and plain end
   /// event. End events and pools get no entry.
   /// </summary>
   public static Dictionary<string, string[]> GetQuickCreationRules()
   {
      // One array instance is stored under every key. Writing into it through one entry would
      // change what every entry returns.
      string[] innerElements = ["task", "gateway_xor", "intermediate_event_catch_none", "end_event_none"];
      Dictionary<string, string[]> rules = new Dictionary<string, string[]>();

      // Concat keeps repeats, unlike the Union calls elsewhere in this class, so a name found in
      // two groups is visited twice.
      var elementsWithInnerElements = NotationElements.BpmnElements.StartEventElements
         .Concat(NotationElements.BpmnElements.StartInterruptingEventElements)
         .Concat(NotationElements.BpmnElements.StartNonInterruptingEventElements)
         .Concat(NotationElements.BpmnElements.IntermediateEventElements)
         .Concat(NotationElements.BpmnElements.BoundaryEventElements)
         .Concat(NotationElements.BpmnElements.BoundaryNonInterruptingEventElements)
         .Concat(NotationElements.BpmnElements.TaskElements)
         .Concat(NotationElements.BpmnElements.SubProcessesElements)
         .Concat(NotationElements.BpmnElements.GatewayElements);

      foreach (var element in elementsWithInnerElements)
      {
         // Indexer assignment rather than Add: a repeated name overwrites its value with the same
         // array instead of throwing.
         rules[element] = innerElements;
      }

      return rules;
   }

   /// <summary>
   /// Maps a type to the type it may be switched to. Boundary and catching intermediate variants
   /// map both ways: boundary_event_timer maps to intermediate_event_catch_timer, which maps back
   /// to boundary_event_timer, so two lookups return the original. Start variants map one way to
   /// start_event_none, which has no key, so a second lookup on that result finds nothing.
   /// </summary>
   public static Dictionary<string, string> GetTypeReplacementRules()
   {
      // The collection initializer calls Add for each pair, so a repeated key would throw while
      // building. Interrupting start variants and the escalation, error, cancel, compensation and
      // non-interrupting boundary variants have no key and so no mapping.
      return new Dictionary<string, string>
      {
         { "start_event_message", "start_event_none" },
         { "start_event_timer", "start_event_none" },
         { "start_event_condition", "start_event_none" },
         { "start_event_signal", "start_event_none" },
         { "start_event_complex", "start_event_none" },
         { "start_event_parallel_complex", "start_event_none" },
         { "start_non_interrupting_event_message", "start_event_none" },
         { "start_non_interrupting_event_escalation", "start_event_none" },
         { "start_non_interrupting_event_complex", "start_event_none" },
         { "start_non_interrupting_event_condition", "start_event_none" },
         { "start_non_interrupting_event_parallel_complex", "start_event_none" },
         { "start_non_interrupting_event_timer", "start_event_none" },
         { "start_non_interrupting_event_signal", "start_event_none" },
         { "boundary_event_none", "intermediate_event_catch_none" },
         { "boundary_event_message", "intermediate_event_catch_message" },
         { "boundary_event_condition", "intermediate_event_catch_condition" },
         { "boundary_event_timer", "intermediate_event_catch_timer" },
         { "boundary_event_signal", "intermediate_event_catch_signal" },
         { "boundary_event_complex", "intermediate_event_catch_complex" },
         { "boundary_event_parallel_complex", "intermediate_event_catch_parallel_complex" },
         { "intermediate_event_catch_none", "boundary_event_none" },
         { "intermediate_event_catch_message", "boundary_event_message" },
         { "intermediate_event_catch_condition", "boundary_event_condition" },
         { "intermediate_event_catch_timer", "boundary_event_timer" },
         { "intermediate_event_catch_signal", "boundary_event_signal" },
         { "intermediate_event_catch_complex", "boundary_event_complex" },
         { "intermediate_event_catch_parallel_complex", "boundary_event_parallel_complex" }
      };
   }

   /// <summary>
   /// Maps each element type to a NodeConnectionRule. A rule can carry AllowedSourceTypes and
   /// AllowedTargetTypes lists of ConnectionTypeRule, each optionally with a MaxOuterCount. Tasks,
   /// sub-processes, pools and the diagram root also get an int-keyed AllowedOutgoingConnections
   /// map, and the event-based gateway gets a RequiredTargetNodeList. Every entry goes in with Add,
   /// so a name may belong to only one group. Each lambda call builds a new rule object, so names
   /// within a group share no instances.
   /// </summary>
   public static Dictionary<string, NodeConnectionRule> GetConnectionRules()
   {
      Dictionary<string, NodeConnectionRule> rules = new Dictionary<string, NodeConnectionRule>();

      // The collection expression becomes a string array for Array.ForEach, so the lambda runs
      // once per name. Single-name groups follow the same pattern as the larger ones.
      Array.ForEach(["inputData"],
      item =>
      {
         // inputData: the source list holds Association and DataStoreReference; the target list
         // holds Association only.
         rules.Add(item, new NodeConnectionRule
         {
            AllowedSourceTypes =
            [
               new ConnectionTypeRule
               {
                  Type = ConnectionType.Association
               },
               new ConnectionTypeRule
               {
                  Type = ConnectionType.DataStoreReference
               },
            ],
            AllowedTargetTypes =
            [
               new ConnectionTypeRule
               {
                  Type = ConnectionType.Association
               }
            ]
         });
      });

      // outputData sets only a target list, holding Association. AllowedSourceTypes is not set.
      Array.ForEach(["outputData"],
         item =>
         {
            rules.Add(item, new NodeConnectionRule
            {
               AllowedTargetTypes =
                  [
                     new ConnectionTypeRule
                     {
                        Type = ConnectionType.Association
                     }
                  ]
            });
         });

      // dataStorage and dataObject get the same shape as inputData, each as a separately built
      // object.
      Array.ForEach(["dataStorage", "dataObject"],
         item =>
         {
            rules.Add(item, new NodeConnectionRule
            {
               AllowedSourceTypes =
               [
                  new ConnectionTypeRule
               {
                  Type = ConnectionType.Association
               },
               new ConnectionTypeRule
               {
                  Type = ConnectionType.DataStoreReference
               },
            ],
               AllowedTargetTypes =
               [
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.Association
                  }
               ]
            });
         });

      // Sixteen start variants across the plain, interrupting and non-interrupting groups get a
      // source list of Default and Association and no target list. The message and complex
      // variants, and start_event_none, are handled separately below, which keeps these keys
      // distinct.
      Array.ForEach([
         "start_event_condition", "start_event_timer", "start_event_signal",
            "start_event_parallel_complex", "start_interrupting_event_condition", "start_interrupting_event_timer",
            "start_interrupting_event_signal", "start_interrupting_event_parallel_complex",
            "start_interrupting_event_error", "start_interrupting_event_escalation",
            "start_interrupting_event_compensation", "start_non_interrupting_event_condition",
            "start_non_interrupting_event_timer", "start_non_interrupting_event_signal",
            "start_non_interrupting_event_parallel_complex", "start_non_interrupting_event_escalation"],
         item =>
         {
            rules.Add(item, new NodeConnectionRule
            {
               AllowedSourceTypes =
               [
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.Default
                  },
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.Association
                  },
               ]
            }
            );
         }
        );

      // start_event_none gets the same lists as the message start group below: Default and
      // Association as sources, MessageFlow as the only target.
      rules.Add("start_event_none", new NodeConnectionRule
      {
         AllowedSourceTypes =
         [
            new ConnectionTypeRule
            {
               Type = ConnectionType.Default
            },
            new ConnectionTypeRule
            {
               Type = ConnectionType.Association
            },
         ],
         AllowedTargetTypes =
         [
            new ConnectionTypeRule
            {
               Type = ConnectionType.MessageFlow
            },
         ]
      });

      // Six message and complex start variants across the three start forms. They differ from the
      // earlier start group only by MessageFlow as a target.
      Array.ForEach(["start_event_message", "start_event_complex", "start_interrupting_event_message", "start_interrupting_event_complex", "start_non_interrupting_event_message", "start_non_interrupting_event_complex"],
         item =>
         {
            rules.Add(item, new NodeConnectionRule
            {
               AllowedSourceTypes =
               [
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.Default
                  },
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.Association
                  },
               ],
               AllowedTargetTypes =
               [
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.MessageFlow
                  },
               ]
            }
            );
         }
      );

      // Four catching intermediate variants. Sources: Default and Association. Targets: Default,
      // ConditionalSequenceFlow and DefaultSequenceFlow.
      Array.ForEach(["intermediate_event_catch_timer", "intermediate_event_catch_condition", "intermediate_event_catch_signal", "intermediate_event_catch_parallel_complex"],
         item =>
         {
            rules.Add(item, new NodeConnectionRule
            {
               AllowedSourceTypes =
               [
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.Default
                  },
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.Association
                  },
               ],
               AllowedTargetTypes =
               [
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.Default
                  },
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.ConditionalSequenceFlow
                  },
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.DefaultSequenceFlow
                  },
               ]
            }
            );
         }
      );

      // Three throwing variants with Default as their only source. The targets repeat the three
      // sequence types of the catching group and add DataStoreReference.
      Array.ForEach(["intermediate_event_throw_escalation", "intermediate_event_throw_compensation", "intermediate_event_throw_signal"],
         item =>
         {
            rules.Add(item, new NodeConnectionRule
            {
               AllowedSourceTypes =
               [
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.Default
                  },
               ],
               AllowedTargetTypes =
               [
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.Default
                  },
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.ConditionalSequenceFlow
                  },
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.DefaultSequenceFlow
                  },
                  new ConnectionTypeRule
                 {
                    Type = ConnectionType.DataStoreReference
                 },
               ]
            }
            );
         }
      );

      // Differs from the four catching variants above: MessageFlow replaces Association in the
      // source list, and DataStoreReference is added to the targets.
      rules.Add("intermediate_event_catch_none", new NodeConnectionRule
      {
         AllowedSourceTypes =
         [
            new ConnectionTypeRule
            {
               Type = ConnectionType.Default
            },
            new ConnectionTypeRule
            {
               Type = ConnectionType.MessageFlow
            }
         ],
         AllowedTargetTypes =
         [
            new ConnectionTypeRule
            {
               Type = ConnectionType.Default
            },
            new ConnectionTypeRule
            {
               Type = ConnectionType.ConditionalSequenceFlow
            },
            new ConnectionTypeRule
            {
               Type = ConnectionType.DefaultSequenceFlow
            },
            new ConnectionTypeRule
            {
               Type = ConnectionType.DataStoreReference
            },
         ]
      });

      // The catching link sets only a source list (Default, DefaultSequenceFlow,
      // ConditionalSequenceFlow) and no target list.
      rules.Add("intermediate_event_catch_link", new NodeConnectionRule
      {
         AllowedSourceTypes =
         [
            new ConnectionTypeRule
            {
               Type = ConnectionType.Default
            },
            new ConnectionTypeRule
            {
               Type = ConnectionType.DefaultSequenceFlow
            },
            new ConnectionTypeRule
            {
               Type = ConnectionType.ConditionalSequenceFlow
            }
         ]
      });

      // The throwing link sets only a target list. It is the reverse of the catching link entry,
      // with DataStoreReference added.
      rules.Add("intermediate_event_throw_link", new NodeConnectionRule
      {
         AllowedTargetTypes =
         [
            new ConnectionTypeRule
            {
               Type = ConnectionType.Default
            },
            new ConnectionTypeRule
            {
               Type = ConnectionType.DataStoreReference
            },
            new ConnectionTypeRule
            {
               Type = ConnectionType.DefaultSequenceFlow
            },
            new ConnectionTypeRule
            {
               Type = ConnectionType.ConditionalSequenceFlow
            }
         ]
      });

      // The widest catching entry: four source types, and four target types with MessageFlow
      // first.
      Array.ForEach(["intermediate_event_catch_message", "intermediate_event_catch_complex"],
         item =>
         {
            rules.Add(item, new NodeConnectionRule
            {
               AllowedSourceTypes =
               [
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.Default
                  },
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.ConditionalSequenceFlow
                  },
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.DefaultSequenceFlow
                  },
                  new ConnectionTypeRule
                  {
                  Type = ConnectionType.Association
                  },
               ],
               AllowedTargetTypes =
               [
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.MessageFlow
                  },
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.Default
                  },
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.ConditionalSequenceFlow
                  },
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.DefaultSequenceFlow
                  },
               ]
            }
            );
         });

      // MessageFlow sits in the source list here, next to Default. The targets match the other
      // throwing variants, DataStoreReference included.
      Array.ForEach(["intermediate_event_throw_message", "intermediate_event_throw_complex"],
         item =>
         {
            rules.Add(item, new NodeConnectionRule
            {
               AllowedSourceTypes =
                  [
                     new ConnectionTypeRule
                  {
                     Type = ConnectionType.MessageFlow
                  },
                     new ConnectionTypeRule
                     {
                        Type = ConnectionType.Default
                     }
                  ],
               AllowedTargetTypes =
                  [
                     new ConnectionTypeRule
                     {
                        Type = ConnectionType.Default
                     },
                     new ConnectionTypeRule
                     {
                        Type = ConnectionType.ConditionalSequenceFlow
                     },
                     new ConnectionTypeRule
                     {
                        Type = ConnectionType.DefaultSequenceFlow
                     },
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.DataStoreReference
                  },
                  ]
            }
            );
         });

      // Four message and complex boundary variants, interrupting and non-interrupting. MessageFlow
      // is their only target type.
      Array.ForEach(["boundary_event_message", "boundary_event_complex", "boundary_non_interrupting_event_message", "boundary_non_interrupting_event_complex"],
         item =>
         {
            rules.Add(item, new NodeConnectionRule
            {
               AllowedSourceTypes =
               [
                  new ConnectionTypeRule
                  {
                     // The limit of 1 is set on this Default rule alone; the Association rule next
                     // to it has none.
                     Type = ConnectionType.Default,
                     MaxOuterCount = 1
                  },
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.Association
                  },
               ],
               AllowedTargetTypes =
               [
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.MessageFlow
                  },
               ]
            }
            );
         });

      // A single-name group. Its only source is Default, limited to 1, with no Association. Its
      // targets are ConditionalSequenceFlow and DefaultSequenceFlow.
      Array.ForEach(["boundary_event_none"],
         item =>
         {
            rules.Add(item, new NodeConnectionRule
            {
               AllowedSourceTypes =
               [
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.Default,
                     MaxOuterCount = 1
                  },
               ],
               AllowedTargetTypes =
               [
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.ConditionalSequenceFlow
                  },
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.DefaultSequenceFlow
                  },
               ]
            }
            );
         });

      // Twelve further boundary variants, boundary_event_cancel among them. Each is shaped like
      // boundary_event_none with Association added to the source list.
      Array.ForEach(["boundary_event_timer", "boundary_event_escalation", "boundary_event_condition", "boundary_event_error", "boundary_event_cancel", "boundary_event_signal", "boundary_event_parallel_complex",
         "boundary_non_interrupting_event_timer", "boundary_non_interrupting_event_escalation", "boundary_non_interrupting_event_condition", "boundary_non_interrupting_event_signal", "boundary_non_interrupting_event_parallel_complex"],
         item =>
         {
            rules.Add(item, new NodeConnectionRule
            {
               AllowedSourceTypes =
               [
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.Default,
                     MaxOuterCount = 1
                  },
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.Association
                  },
               ],
               AllowedTargetTypes =
               [
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.ConditionalSequenceFlow
                  },
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.DefaultSequenceFlow
                  },
               ]
            }
            );
         });

      // Unlike the other boundary rules, compensation has no Default source. MessageFlow and
      // Association are its sources, and MessageFlow is its target.
      rules.Add("boundary_event_compensation", new NodeConnectionRule
      {
         AllowedSourceTypes =
         [
            new ConnectionTypeRule
            {
               Type = ConnectionType.MessageFlow
            },
            new ConnectionTypeRule
            {
               Type = ConnectionType.Association
            },
         ],
         AllowedTargetTypes =
         [
            new ConnectionTypeRule
            {
               Type = ConnectionType.MessageFlow
            },
         ]
      });

      // The plain, message and complex end variants have MessageFlow as their only source.
      // Targets: Default, DefaultSequenceFlow, ConditionalSequenceFlow and DataStoreReference.
      Array.ForEach(["end_event_none", "end_event_message", "end_event_complex"],
         item =>
         {
            rules.Add(item, new NodeConnectionRule
            {
               AllowedSourceTypes =
               [
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.MessageFlow
                  },
               ],
               AllowedTargetTypes =
               [
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.Default
                  },
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.DefaultSequenceFlow
                  },
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.ConditionalSequenceFlow
                  },
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.DataStoreReference
                  },
               ]
            }
            );
         });

      // Six other end variants get the same four target types but no source list.
      Array.ForEach(["end_event_compensation", "end_event_terminate", "end_event_cancel", "end_event_signal", "end_event_escalation", "end_event_error"],
         item =>
         {
            rules.Add(item, new NodeConnectionRule
            {
               AllowedTargetTypes =
               [
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.Default
                  },
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.DefaultSequenceFlow
                  },
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.ConditionalSequenceFlow
                  },
                  new ConnectionTypeRule
                 {
                    Type = ConnectionType.DataStoreReference
                 },
               ]
            }
            );
         });

      // Both lists hold the same three types: Association, DataStoreReference and MessageFlow.
      // This entry is added before the task and sub-process group, which filters the name out so
      // Add does not meet it twice.
      Array.ForEach(["event_sub_process"],
         item =>
         {
            rules.Add(item, new NodeConnectionRule
            {
               AllowedSourceTypes =
               [
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.Association
                  },
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.DataStoreReference
                  },
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.MessageFlow
                  }
               ],
               AllowedTargetTypes =
               [
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.Association
                  },
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.DataStoreReference
                  },
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.MessageFlow
                  }
               ]
            }
            );
         });

      // Task types joined with the sub-process group minus event_sub_process. Union removes
      // repeated names, and ToArray feeds Array.ForEach.
      Array.ForEach((NotationElements.BpmnElements.TaskElements.Union(NotationElements.BpmnElements.SubProcessesElements.Where(x => x != "event_sub_process"))).ToArray(),
         item =>
         {
            // AllowedOutgoingConnections pairs integer keys with connection types. The pairing is
            // the same in all three such maps in this method: 0 Default, 1 Association, 2
            // MessageFlow, 3 DefaultSequenceFlow, 4 ConditionalSequenceFlow. Tasks and
            // sub-processes list only keys 0 and 2.
            rules.Add(item, new NodeConnectionRule
            {
               AllowedOutgoingConnections = new Dictionary<int, ConnectionTypeRule>
               {
                  { 0, new ConnectionTypeRule { Type = ConnectionType.Default } },
                  { 2, new ConnectionTypeRule { Type = ConnectionType.MessageFlow } },
               },
               AllowedSourceTypes =
               [
                  new ConnectionTypeRule
                  {
                     // Five source types. Only DefaultSequenceFlow carries MaxOuterCount 1.
                     Type = ConnectionType.Default
                  },
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.DefaultSequenceFlow,
                     MaxOuterCount = 1
                  },
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.ConditionalSequenceFlow
                  },
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.MessageFlow
                  },
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.Association
                  }
               ],
               AllowedTargetTypes =
               [
                  new ConnectionTypeRule
                  {
                     // The targets repeat the sources and add DataStoreReference, again with
                     // DefaultSequenceFlow limited to 1.
                     Type = ConnectionType.Default
                  },
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.DefaultSequenceFlow,
                     MaxOuterCount = 1
                  },
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.ConditionalSequenceFlow
                  },
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.MessageFlow
                  },
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.DataStoreReference
                  },
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.Association
                  },
               ]
            }
            );
         });


      // The or, xor and complex gateways: sources and targets are both Default,
      // DefaultSequenceFlow limited to 1, and ConditionalSequenceFlow.
      Array.ForEach(["gateway_or", "gateway_xor", "gateway_complex"],
         item =>
         {
            rules.Add(item, new NodeConnectionRule
            {
               AllowedSourceTypes =
               [
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.Default
                  },
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.DefaultSequenceFlow,
                     MaxOuterCount = 1
                  },
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.ConditionalSequenceFlow
                  },
               ],
               AllowedTargetTypes =
               [
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.Default
                  },
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.DefaultSequenceFlow,
                     MaxOuterCount = 1
                  },
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.ConditionalSequenceFlow
                  },
               ]
            }
            );
         });

      // The parallel gateway has the same targets as the gateways above, but its source list has
      // no ConditionalSequenceFlow.
      Array.ForEach(["gateway_parallel"],
         item =>
         {
            rules.Add(item, new NodeConnectionRule
            {
               AllowedSourceTypes =
               [
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.Default
                  },
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.DefaultSequenceFlow,
                     MaxOuterCount = 1
                  },
               ],
               AllowedTargetTypes =
               [
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.Default
                  },
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.DefaultSequenceFlow,
                     MaxOuterCount = 1
                  },
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.ConditionalSequenceFlow
                  },
               ]
            }
            );
         });

      // Source and target lists identical to gateway_parallel, plus a RequiredTargetNodeList of
      // nine names: the eight catching intermediate variants and receiving_message_activity. The
      // list holds type names, not rule objects.
      rules.Add("gateway_eventbased", new NodeConnectionRule
      {
         AllowedSourceTypes =
         [
            new ConnectionTypeRule
            {
               Type = ConnectionType.Default
            },
            new ConnectionTypeRule
            {
               Type = ConnectionType.DefaultSequenceFlow,
               MaxOuterCount = 1
            },
         ],
         AllowedTargetTypes =
         [
            new ConnectionTypeRule
            {
               Type = ConnectionType.Default
            },
            new ConnectionTypeRule
            {
               Type = ConnectionType.DefaultSequenceFlow,
               MaxOuterCount = 1
            },
            new ConnectionTypeRule
            {
               Type = ConnectionType.ConditionalSequenceFlow
            },
         ],
         RequiredTargetNodeList =
         [
            "intermediate_event_catch_none",
            "intermediate_event_catch_message",
            "intermediate_event_catch_timer",
            "intermediate_event_catch_condition",
            "intermediate_event_catch_signal",
            "intermediate_event_catch_link",
            "intermediate_event_catch_complex",
            "intermediate_event_catch_parallel_complex",
            "receiving_message_activity"
         ]
      });

      // Every pool type gets all five keys in AllowedOutgoingConnections. They are written out of
      // numeric order, which makes no difference to dictionary lookups. The source and target
      // lists each hold only MessageFlow.
      Array.ForEach((NotationElements.BpmnElements.PoolElements).ToArray(),
         item =>
         {
            rules.Add(item, new NodeConnectionRule
            {
               AllowedOutgoingConnections = new Dictionary<int, ConnectionTypeRule>
               {
                  { 0, new ConnectionTypeRule { Type = ConnectionType.Default } },
                  { 3, new ConnectionTypeRule { Type = ConnectionType.DefaultSequenceFlow } },
                  { 4, new ConnectionTypeRule { Type = ConnectionType.ConditionalSequenceFlow } },
                  { 2, new ConnectionTypeRule { Type = ConnectionType.MessageFlow } },
                  { 1, new ConnectionTypeRule { Type = ConnectionType.Association } },
               },
               AllowedSourceTypes =
               [
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.MessageFlow
                  }
               ],
               AllowedTargetTypes =
               [
                  new ConnectionTypeRule
                  {
                     Type = ConnectionType.MessageFlow
                  }
               ]
            }
            );
         });

      // The root entry, under the same PROCESS_DIAGRAM key as in the placement table. It sets only
      // keys 2 and 1 of AllowedOutgoingConnections and has no source or target list.
      rules.Add(PROCESS_DIAGRAM, new NodeConnectionRule
      {
         AllowedOutgoingConnections = new Dictionary<int, ConnectionTypeRule>
         {
            { 2, new ConnectionTypeRule { Type = ConnectionType.MessageFlow } },
            { 1, new ConnectionTypeRule { Type = ConnectionType.Association } },
         }
      });

      // Like the other builders, this returns a newly built dictionary on each call.
      return rules;
   }
}

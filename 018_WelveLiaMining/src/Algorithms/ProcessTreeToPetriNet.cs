/*
 * Compiles a process tree into a Petri net by recursive descent, placing every subtree between an
 * input place and an output place handed down by its parent. Convert creates the two outer places,
 * passes the whole tree to a private builder, and then has it assemble the net. The builder
 * accumulates places, transitions and arcs in lists and numbers them with its own counters, so one
 * builder serves one conversion. Leaves become single transitions. Operator nodes create
 * intermediate places and silent transitions, then recurse into their children with those places
 * as the new boundaries.
 */
using WelveLia.Mining.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelveLia.Mining.Algorithms
{
    /// <summary>
    /// Преобразует <see cref="ProcessTree"/> в сеть Петри.
    /// </summary>
    /// <remarks>
    /// Нетривиальный алгоритм: рекурсивная компиляция дерева в сеть.
    /// Операторы компилируются соответственно их семантике:
    /// последовательность — цепочка мест; выбор — ветви между общими входом и
    /// выходом; параллельность — fork/join скрытыми переходами; цикл —
    /// do/redo-конструкция.
    /// </remarks>
    public sealed class ProcessTreeToPetriNet
    {
        /// <summary>
        /// Label shared by every silent transition; they are told apart only by their generated
        /// ids.
        /// </summary>
        private const string SilentTransitionName = "τ";

        public PetriNet Convert(ProcessTree tree)
        {
            ArgumentNullException.ThrowIfNull(tree);

            // A fresh builder per call restarts the counters, so the ids of each net begin at p_0
            // and t_0.
            var builder = new NetBuilder();
            // These two places are created before anything else, so they get ids p_0 and p_1;
            // later steps refer to them by these ids, not by their labels.
            var initialPlace = builder.AddPlace("Начало");
            var finalPlace = builder.AddPlace("Конец");

            builder.Append(tree, initialPlace, finalPlace);

            return builder.Build(initialPlace, finalPlace);
        }

        /// <summary>
        /// Mutable accumulator for one conversion: AddPlace and the transition helpers append to
        /// its lists, Append walks the tree, and Build wraps the lists into a PetriNet.
        /// </summary>
        private sealed class NetBuilder
        {
            private readonly List<Place> _places = [];
            private readonly List<Transition> _transitions = [];
            private readonly List<Arc> _arcs = [];
            /// <summary>
            /// Counters behind the generated ids; each only grows, so ids within one builder never
            /// repeat.
            /// </summary>
            private int _nextPlaceIndex;
            private int _nextTransitionIndex;

            /// <returns>Идентификатор добавленного места.</returns>
            public string AddPlace(string? label = null)
            {
                var id = $"p_{_nextPlaceIndex++}";
                _places.Add(new Place(id, label));
                return id;
            }

            /// <summary>
            /// Компилирует поддерево между входным и выходным местами.
            /// </summary>
            public void Append(ProcessTree tree, string inputPlaceId, string outputPlaceId)
            {
                // Dispatches on the runtime node type; any other subclass of ProcessTree reaches
                // the default branch and is rejected.
                switch (tree)
                {
                    case ActivityLeaf leaf:
                        // A visible activity becomes one transition wired from the input place to
                        // the output place.
                        AddTransition(leaf.ActivityName, isSilent: false, inputPlaceId, outputPlaceId);
                        break;
                    case SilentLeaf:
                        AddTransition(SilentTransitionName, isSilent: true, inputPlaceId, outputPlaceId);
                        break;
                    case ProcessTreeOperatorNode operatorNode:
                        AppendOperator(operatorNode, inputPlaceId, outputPlaceId);
                        break;
                    default:
                        throw new NotSupportedException($"Неизвестный узел дерева процесса: {tree.GetType().Name}");
                }
            }

            private void AppendOperator(ProcessTreeOperatorNode node, string inputPlaceId, string outputPlaceId)
            {
                switch (node.Operator)
                {
                    case ProcessTreeOperator.Sequence:
                        AppendSequence(node.Children, inputPlaceId, outputPlaceId);
                        break;

                    // With no children, no transition is added between the two places.
                    case ProcessTreeOperator.ExclusiveChoice:
                        // Каждый вариант соединяет общие вход и выход.
                        foreach (var child in node.Children)
                            Append(child, inputPlaceId, outputPlaceId);
                        break;

                    case ProcessTreeOperator.Parallel:
                        AppendParallel(node.Children, inputPlaceId, outputPlaceId);
                        break;

                    case ProcessTreeOperator.Loop:
                        AppendLoop(node.Children, inputPlaceId, outputPlaceId);
                        break;

                    default:
                        throw new NotSupportedException($"Неизвестный оператор дерева: {node.Operator}");
                }
            }

            /// <summary>
            /// Цепочка дочерних узлов через промежуточные места.
            /// </summary>
            private void AppendSequence(IReadOnlyList<ProcessTree> children, string inputPlaceId, string outputPlaceId)
            {
                var currentInput = inputPlaceId;
                for (var i = 0; i < children.Count; i++)
                {
                    // Only the last child reuses the parent's output place, and every other child
                    // gets a fresh intermediate place. Three children A, B, C therefore give
                    // input, A, new place, B, new place, C, output, adding two places. With no
                    // children the loop adds nothing.
                    var currentOutput = i == children.Count - 1 ? outputPlaceId : AddPlace();
                    Append(children[i], currentInput, currentOutput);
                    currentInput = currentOutput;
                }
            }

            /// <summary>
            /// Параллельность: скрытый переход fork параллельно раскладывает
            /// маркер по ветвям, скрытый join собирает его обратно на выход.
            /// </summary>
            private void AppendParallel(IReadOnlyList<ProcessTree> children, string inputPlaceId, string outputPlaceId)
            {
                // Both silent transitions are created first and wired afterwards, because
                // AddSilentTransition adds no arcs of its own.
                var fork = AddSilentTransition();
                var join = AddSilentTransition();
                _arcs.Add(new Arc(inputPlaceId, fork, ArcDirection.PlaceToTransition));
                _arcs.Add(new Arc(join, outputPlaceId, ArcDirection.TransitionToPlace));

                // Each child gets its own pair of places, so two children add four places. Fork
                // puts a token in every branch input, and join needs a token in every branch
                // output before it can fire.
                foreach (var child in children)
                {
                    var branchInput = AddPlace();
                    var branchOutput = AddPlace();
                    _arcs.Add(new Arc(fork, branchInput, ArcDirection.TransitionToPlace));
                    _arcs.Add(new Arc(branchOutput, join, ArcDirection.PlaceToTransition));
                    Append(child, branchInput, branchOutput);
                }
            }

            /// <summary>
            /// Цикл do/redo: повтор дочерних узлов 1..n после основного.
            /// </summary>
            private void AppendLoop(IReadOnlyList<ProcessTree> children, string inputPlaceId, string outputPlaceId)
            {
                // doInput is where the first child starts and redoInput is where it finishes; the
                // other children run from redoInput back to doInput, closing the cycle.
                var doInput = AddPlace();
                var redoInput = AddPlace();

                // This silent transition is the loop's entry: it moves the token from the parent's
                // input to doInput, so the first child always runs at least once.
                var skipTransition = AddSilentTransition();
                _arcs.Add(new Arc(inputPlaceId, skipTransition, ArcDirection.PlaceToTransition));
                _arcs.Add(new Arc(skipTransition, doInput, ArcDirection.TransitionToPlace));

                // From redoInput the token either leaves through this silent exit or enters a redo
                // child; for a loop of A and B the allowed runs are A, A B A, A B A B A and so on.
                var exitTransition = AddSilentTransition();
                _arcs.Add(new Arc(redoInput, exitTransition, ArcDirection.PlaceToTransition));
                _arcs.Add(new Arc(exitTransition, outputPlaceId, ArcDirection.TransitionToPlace));

                // children[0] is read without a check, so a loop node needs at least one child.
                Append(children[0], doInput, redoInput);
                for (var i = 1; i < children.Count; i++)
                    Append(children[i], redoInput, doInput);
            }

            private void AddTransition(string activityName, bool isSilent, string inputPlaceId, string outputPlaceId)
            {
                // Shares its counter with AddSilentTransition, so visible and silent transitions
                // draw from one t_ sequence.
                var id = $"t_{_nextTransitionIndex++}";
                _transitions.Add(new Transition(id, activityName, isSilent));
                _arcs.Add(new Arc(inputPlaceId, id, ArcDirection.PlaceToTransition));
                _arcs.Add(new Arc(id, outputPlaceId, ArcDirection.TransitionToPlace));
            }

            /// <returns>Идентификатор добавленного скрытого перехода.</returns>
            private string AddSilentTransition()
            {
                // Unlike AddTransition it adds no arcs; callers wire the returned id themselves.
                var id = $"t_{_nextTransitionIndex++}";
                _transitions.Add(new Transition(id, SilentTransitionName, IsSilent: true));
                return id;
            }

            public PetriNet Build(string initialPlaceId, string finalPlaceId)
            {
                // Looks up the place records by id; First throws if an id is absent from this
                // builder.
                var initialPlace = _places.First(place => place.Id == initialPlaceId);
                var finalPlace = _places.First(place => place.Id == finalPlaceId);
                // The builder's own lists are handed to the net.
                return new PetriNet(_places, _transitions, _arcs, initialPlace, finalPlace);
            }
        }
    }
}

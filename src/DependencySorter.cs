using ELVIVEX.Templater;
using System;
using System.Linq;
using System.Collections.Generic;

namespace Templating
{
    static class DependencySorter
    {
        public static IEnumerable<T> TopologicalSort<T>(IEnumerable<T> nodes, IEnumerable<KeyValuePair<T, T>> dependsOnPairs)
        {
            // Every node starts with an empty set; duplicate nodes make ToDictionary throw, and a
            // pair whose key is not a node throws KeyNotFoundException.
            var dependsOn = nodes.ToDictionary(node => node, node => new HashSet<T>());
            foreach (var pair in dependsOnPairs)
                dependsOn[pair.Key].Add(pair.Value);

            return TopologicalSort(dependsOn);
        }

        /// <summary>
        /// Empties and consumes the given dictionary and its sets.
        /// </summary>
        static List<T> TopologicalSort<T>(IDictionary<T, HashSet<T>> dependsOn)
        {
            /*
             * L = empty list to receive the sorted nodes
             * 
             * Repeat the following until there are no nodes left to process:
             *    Locate all nodes whose dependency list is empty
             *    Output those nodes to the sorted list
             *    Remove those nodes from the set of nodes to be processed
             *    Remove those nodes from the dependency lists of all other nodes
             * 
             * If any nodes remain in the dependency list then there must have been a cycle present, 
             * so throw an exception.
             */

            var sortedList = new List<T>();

            while (dependsOn.Count > 0)
            {
                // Nodes are taken in rounds: each round holds every node whose dependencies were
                // all emitted earlier, so dependencies always come first.
                var readyNodes = dependsOn.Where(item => item.Value.Count == 0).Select(item => item.Key).ToList();
                foreach (var node in readyNodes)
                {
                    dependsOn.Remove(node);
                    foreach (var dep in dependsOn.Values)
                        dep.Remove(node);
                }

                // sort nodes
                sortedList.AddRange(readyNodes);

                // if nothing could be sorted we have likely hit a cycle:
                if (readyNodes.Count == 0)
                {
                    // A round with nothing ready means every remaining node waits on another,
                    // which is a cycle or a dependency that is not in the node list.
                    throw new ArgumentException("Cyclic chain detected");
                }
            }

            return sortedList;
        }
    }
}

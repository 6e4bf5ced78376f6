/*
 * Checks MaxSpanningArborescence.Compute, which takes a map from each vertex to its weighted
 * out-edges and returns the tree in the same shape, with one entering edge for each non-root
 * vertex. The Edges helper prints a tree as sorted "from>to" pairs, so a whole tree compares as
 * one string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FentaRel.Algorithms;
using Xunit;

namespace FentaRel.Tests
{
    public class ArborescenceTests
    {
        static string Edges(Dictionary<int, Dictionary<int, double>> tree) =>
            string.Join(" ", tree.SelectMany(f => f.Value.Select(t => f.Key + ">" + t.Key)).OrderBy(s => s));

        [Fact]
        public void ACycleAmongTheHeaviestInEdgesIsBrokenWhereItCostsLeast()
        {
            // The heaviest in-edges 2>1, 3>2 and 1>3 form a cycle worth 32; entering by 0>1 drops
            // 2>1 and leaves 27, while 0>2 would drop 3>2 and leave only 13.
            var graph = new Dictionary<int, Dictionary<int, double>>
            {
                [0] = new Dictionary<int, double> { [1] = 5, [2] = 1 },
                [1] = new Dictionary<int, double> { [2] = 10, [3] = 2 },
                [2] = new Dictionary<int, double> { [1] = 10 },
                [3] = new Dictionary<int, double> { [2] = 20 },
            };
            var tree = MaxSpanningArborescence.Compute(graph, 0);
            Assert.Equal("0>1 1>3 3>2", Edges(tree));
            Assert.Equal(27, tree.Sum(f => f.Value.Values.Sum()));
        }

        [Fact]
        public void TheBestEntryIntoACycleMayComeFromAnotherCycle()
        {
            // Vertices 1-2 and 3-4 each form a cycle; entering the second by 2>3 loses 1, which
            // beats 0>3 losing 9.
            var graph = new Dictionary<int, Dictionary<int, double>>
            {
                [0] = new Dictionary<int, double> { [1] = 1, [3] = 1 },
                [1] = new Dictionary<int, double> { [2] = 10 },
                [2] = new Dictionary<int, double> { [1] = 10, [3] = 9 },
                [3] = new Dictionary<int, double> { [4] = 10 },
                [4] = new Dictionary<int, double> { [3] = 10 },
            };
            var tree = MaxSpanningArborescence.Compute(graph, 0);
            Assert.Equal("0>1 1>2 2>3 3>4", Edges(tree));
        }

        [Fact]
        public void ACycleIsEnteredAtTheNodeOfTheChosenEdge()
        {
            // Of the edges into cycle 1-2, 3>2 loses 1 and 0>1 loses 9, so the cycle opens at 2
            // and keeps 2>1.
            var graph = new Dictionary<int, Dictionary<int, double>>
            {
                [0] = new Dictionary<int, double> { [1] = 1, [3] = 10 },
                [1] = new Dictionary<int, double> { [2] = 10 },
                [2] = new Dictionary<int, double> { [1] = 10 },
                [3] = new Dictionary<int, double> { [2] = 9 },
            };
            var tree = MaxSpanningArborescence.Compute(graph, 0);
            Assert.Equal("0>3 2>1 3>2", Edges(tree));
        }

        [Fact]
        public void ARootOutsideTheGraphOrAnUnreachableVertexFails()
        {
            // Vertex 2 has no in-edges, so a tree rooted at 0 cannot reach it; 1 is only an edge
            // target, not a key, so it is refused as a root.
            var graph = new Dictionary<int, Dictionary<int, double>> { [0] = new Dictionary<int, double> { [1] = 1 }, [2] = new Dictionary<int, double>() };
            Assert.Throws<InvalidOperationException>(() => MaxSpanningArborescence.Compute(graph, 0));
            Assert.Throws<ArgumentException>(() => MaxSpanningArborescence.Compute(graph, 1));
            Assert.Throws<ArgumentNullException>(() => MaxSpanningArborescence.Compute(null, 0));
        }
    }
}

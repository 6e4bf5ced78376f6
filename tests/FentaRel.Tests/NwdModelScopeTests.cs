/*
 * Tests NwdModelScope, which validates Navisworks model branch selections and picks models from a
 * catalog by id. Selection builds a valid request for the fixed source hash, with fixed GUIDs,
 * year 2026 and saved geometry readable, and each rejection test breaks one of those facts. Model
 * derives each model id from the source hash, its native path and a model GUID. This lets Select,
 * SelectionKey and ItemKey be checked on ids that change with the path. Every failure shown
 * surfaces as InvalidDataException.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FentaRel.Services.Clash;
using Xunit;

namespace FentaRel.Tests
{
    public class NwdModelScopeTests
    {
        static readonly string SourceHash = NwdModelScope.Hash("model.nwd");

        /// <summary>
        /// The model path is the first step of the native path, so the branch lies inside its
        /// model.
        /// </summary>
        static NwdModelScope.Branch Branch(int[] path, string modelGuid = "11111111-1111-1111-1111-111111111111") =>
            new NwdModelScope.Branch { NativePath = path, ModelPath = path.Take(1).ToArray(), ModelGuid = modelGuid, InstanceGuid = "22222222-2222-2222-2222-222222222222" };

        static NwdModelScope.Selection Selection(params NwdModelScope.Branch[] branches) => new NwdModelScope.Selection
        {
            SourceSha256 = SourceHash, SourceFileVersion = "33333333-3333-3333-3333-333333333333",
            SourceGuid = "44444444-4444-4444-4444-444444444444", NavisYear = 2026, CanReadSavedGeometry = true,
            Branches = branches.ToList()
        };

        [Fact]
        public void ValidateSelectionKeepsParentsAndDropsDescendants()
        {
            // [0,3,1] falls under [0,3] and is dropped, and the roots come back as 1 then 0.3.
            var roots = NwdModelScope.ValidateSelection(Selection(Branch(new[] { 0, 3, 1 }), Branch(new[] { 0, 3 }), Branch(new[] { 1 })));
            Assert.Equal(new[] { "1", "0.3" }, roots.Select(r => string.Join(".", r.NativePath)).ToArray());
        }

        [Fact]
        public void ValidateSelectionRejectsBadInput()
        {
            var oldYear = Selection(Branch(new[] { 0 }));
            // Year 2024 is rejected.
            oldYear.NavisYear = 2024;
            Assert.Throws<InvalidDataException>(() => NwdModelScope.ValidateSelection(oldYear));
            var unsaved = Selection(Branch(new[] { 0 }));
            unsaved.CanReadSavedGeometry = false;
            unsaved.UnavailableReason = "unsaved";
            // When saved geometry can't be read, the exception message is the given reason.
            Assert.Equal("unsaved", Assert.Throws<InvalidDataException>(() => NwdModelScope.ValidateSelection(unsaved)).Message);
            // The same native path with a different model GUID is refused.
            var conflict = Selection(Branch(new[] { 0, 1 }), Branch(new[] { 0, 1 }, "55555555-5555-5555-5555-555555555555"));
            Assert.Throws<InvalidDataException>(() => NwdModelScope.ValidateSelection(conflict));
            var outside = Selection(Branch(new[] { 0, 1 }));
            // Model path [2] is not a prefix of native path [0,1].
            outside.Branches[0].ModelPath = new[] { 2 };
            Assert.Throws<InvalidDataException>(() => NwdModelScope.ValidateSelection(outside));
        }

        static NwdModelScope.Model Model(int[] path) => new NwdModelScope.Model
        {
            NativePath = path, Id = NwdModelScope.ModelId(SourceHash, path, "11111111-1111-1111-1111-111111111111")
        };

        [Fact]
        public void SelectKeepsCallerOrderAndRefusesNestedModels()
        {
            var a = Model(new[] { 0 });
            var b = Model(new[] { 1 });
            var child = Model(new[] { 0, 2 });
            var catalog = new NwdModelScope.Catalog { SourceSha256 = SourceHash, Models = new List<NwdModelScope.Model> { a, b, child } };
            // Models come back in the order of the requested ids, not in catalog order.
            Assert.Equal(new[] { b, a }, NwdModelScope.Select(catalog, SourceHash, new[] { b.Id, a.Id }));
            // Child [0,2] sits inside model a, so choosing both is refused; a different source
            // hash or a repeated id is refused too.
            Assert.Throws<InvalidDataException>(() => NwdModelScope.Select(catalog, SourceHash, new[] { a.Id, child.Id }));
            Assert.Throws<InvalidDataException>(() => NwdModelScope.Select(catalog, NwdModelScope.Hash("other"), new[] { a.Id }));
            Assert.Throws<InvalidDataException>(() => NwdModelScope.Select(catalog, SourceHash, new[] { a.Id, a.Id }));
        }

        [Fact]
        public void SelectionKeyIgnoresOrderAndIdsDependOnPath()
        {
            string x = Model(new[] { 0 }).Id, y = Model(new[] { 1 }).Id;
            // The key depends on the set of ids, not their order.
            Assert.Equal(NwdModelScope.SelectionKey(SourceHash, new[] { x, y }), NwdModelScope.SelectionKey(SourceHash, new[] { y, x }));
            Assert.NotEqual(x, y);
            // An empty path has no item key.
            Assert.Throws<InvalidDataException>(() => NwdModelScope.ItemKey(SourceHash, new int[0]));
        }

        [Theory]
        [InlineData("A S combined", false)]
        [InlineData("Level 2 STR", true)]
        [InlineData("HVAC-east", true)]
        [InlineData("Site", false)]
        public void SuggestTakesTheFirstTradeThatMatches(string name, bool suggested)
        {
            var model = new NwdModelScope.Model { Name = name };
            // Suggest sets Suggested from the name: names with STR or HVAC match, while A S
            // combined and Site do not.
            NwdModelScope.Suggest(model);
            Assert.Equal(suggested, model.Suggested);
        }
    }
}

// Stand-in for Navisworks' Autodesk.Navisworks.Api.Clash document part: the document's clash tests.
using System;
using Autodesk.Navisworks.Api;

namespace Autodesk.Navisworks.Api.Clash
{
    public class DocumentClash : DocumentPart
    {
        internal DocumentClash(Document document)
        {
            TestsData = new DocumentClashTests(document);
        }

        public DocumentClashTests TestsData { get; }
    }

    public class DocumentClashTests
    {
        private readonly Document _document;

        internal DocumentClashTests(Document document) { _document = document; }

        public SavedItemCollection Tests { get; } = new SavedItemCollection();

        /// <summary>Stores a copy of the test; the caller's object stays outside the document.</summary>
        public void TestsAddCopy(ClashTest test)
        {
            var copy = new ClashTest
            {
                DisplayName = test.DisplayName,
                TestType = test.TestType,
                Tolerance = test.Tolerance
            };
            copy.SelectionA.CopyFrom(test.SelectionA);
            copy.SelectionB.CopyFrom(test.SelectionB);
            Tests.Items.Add(copy);
        }

        /// <summary>Replaces the test's results with those its two selections give now.</summary>
        public void TestsRunTest(ClashTest test)
        {
            if (!Tests.Items.Contains(test)) throw new ArgumentException("The test is not stored in this document.");
            test.Children.Items.Clear();
            foreach (var result in ClashDetector.Run(_document, test))
                test.Children.Items.Add(result);
            test.Status = ClashTestStatus.Ok;
            test.LastRun = DateTime.Now;
        }

        public void TestsRemove(ClashTest test)
        {
            Tests.Items.Remove(test);
        }
    }

    public static class DocumentExtensions
    {
        /// <summary>The document's clash part, or null when none is attached.</summary>
        public static DocumentClash GetClash(this Document document) => document.Clash as DocumentClash;
    }
}

namespace Autodesk.Navisworks.Internal.ApiImplementation
{
    public static class ClashImpl
    {
        /// <summary>Attaches a clash part to the document unless it has one.</summary>
        public static void InitialiseApi(Document document)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            if (document.Clash == null) document.Clash = new Autodesk.Navisworks.Api.Clash.DocumentClash(document);
        }
    }
}

// Stand-in for the Revit API: transactions snapshot the document at start and put it back on roll back.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error, Proceed }

    public enum FailureProcessingResult { Continue, ProceedWithCommit, ProceedWithRollBack, WaitForUserInput }

    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessor;
        /// <summary>
        /// These flags are only stored and nothing here reads them. Revit applies them when it
        /// processes failures at commit.
        /// </summary>
        internal bool ClearAfterRollback, DelayedMiniWarnings, ForcedModalHandling = true;
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Preprocessor = preprocessor; return this; }
        public IFailuresPreprocessor GetFailuresPreprocessor() => Preprocessor;
        public FailureHandlingOptions SetClearAfterRollback(bool clear) { ClearAfterRollback = clear; return this; }
        public FailureHandlingOptions SetDelayedMiniWarnings(bool delayed) { DelayedMiniWarnings = delayed; return this; }
        public FailureHandlingOptions SetForcedModalHandling(bool forced) { ForcedModalHandling = forced; return this; }
    }

    // The stand-in raises no failures of its own: the accessor holds what a transaction posted.
    public partial class FailuresAccessor
    {
        private readonly Document _document;
        internal readonly List<FailureMessageAccessor> Messages = new List<FailureMessageAccessor>();
        internal FailuresAccessor(Document document) { _document = document; }
        public Document GetDocument() => _document;
        public IList<FailureMessageAccessor> GetFailureMessages() => new List<FailureMessageAccessor>(Messages);
        public IList<FailureMessageAccessor> GetFailureMessages(FailureSeverity severity) => Messages.FindAll(m => m.GetSeverity() == severity);
        public FailureSeverity GetSeverity() => Messages.Count == 0 ? FailureSeverity.None : Messages.Exists(m => m.GetSeverity() == FailureSeverity.Error) ? FailureSeverity.Error : FailureSeverity.Warning;
        public void DeleteWarning(FailureMessageAccessor failure) => Messages.Remove(failure);
        public void DeleteAllWarnings() => Messages.RemoveAll(m => m.GetSeverity() == FailureSeverity.Warning);
        public void ResolveFailure(FailureMessageAccessor failure) => Messages.Remove(failure);
        /// <summary>
        /// Always empty here. Revit gives the name of the transaction whose failures are being
        /// processed.
        /// </summary>
        public string GetTransactionName() => "";
    }

    public partial class FailureMessageAccessor
    {
        private readonly FailureSeverity _severity;
        private readonly string _text;
        private readonly ICollection<ElementId> _ids;
        internal FailureMessageAccessor(FailureSeverity severity, string text, ICollection<ElementId> ids) { _severity = severity; _text = text; _ids = ids; }
        public FailureSeverity GetSeverity() => _severity;
        public string GetDescriptionText() => _text;
        public ICollection<ElementId> GetFailingElementIds() => _ids;
        /// <summary>
        /// Always false here, so a preprocessor never finds a resolution to apply. Revit reports
        /// true for failures that offer one.
        /// </summary>
        public bool HasResolutions() => false;
    }

    public class Transaction : IDisposable
    {
        private readonly Document _document;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private FailureHandlingOptions _options = new FailureHandlingOptions();

        public Transaction(Document document) : this(document, "") { }
        public Transaction(Document document, string name) { _document = document; Name = name; }

        public string Name { get; private set; }
        /// <summary>
        /// This stays true even after Dispose. Revit reports a disposed transaction as no longer
        /// valid.
        /// </summary>
        public bool IsValidObject => true;

        public TransactionStatus Start() => Start(Name);

        public TransactionStatus Start(string transactionName)
        {
            if (_status == TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has already been started.");
            if (_document.OpenTransactions > 0) throw new Exceptions.InvalidOperationException("Another transaction is already open in the document.");
            if (_document.IsReadOnly) throw new Exceptions.InvalidOperationException("The document is read-only.");
            Name = transactionName;
            _document.PushSnapshot();
            _document.OpenTransactions++;
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            Require();
            var accessor = new FailuresAccessor(_document);
            var result = _options.Preprocessor?.PreprocessFailures(accessor) ?? FailureProcessingResult.Continue;
            if (result == FailureProcessingResult.ProceedWithRollBack) return RollBack();
            _document.RunUpdaters();
            _document.OpenTransactions--;
            _document.ReportChanges(Name);
            _document.PopSnapshot(false);
            _document.IsModified = true;
            return _status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            Require();
            _document.OpenTransactions--;
            _document.PopSnapshot(true);
            return _status = TransactionStatus.RolledBack;
        }

        private void Require()
        {
            if (_status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has not been started.");
        }

        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status != TransactionStatus.Uninitialized;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;
        public string GetName() => Name;
        public void SetName(string name) => Name = name;
        public FailureHandlingOptions GetFailureHandlingOptions() => _options;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _options = options;

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }
    }

    public class SubTransaction : IDisposable
    {
        private readonly Document _document;
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        public SubTransaction(Document document) { _document = document; }

        public TransactionStatus Start()
        {
            if (_document.OpenTransactions == 0) throw new Exceptions.InvalidOperationException("A sub-transaction needs an open transaction.");
            _document.PushSnapshot();
            _document.OpenTransactions++;
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            if (_status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The sub-transaction has not been started.");
            _document.OpenTransactions--;
            _document.PopSnapshot(false);
            return _status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The sub-transaction has not been started.");
            _document.OpenTransactions--;
            _document.PopSnapshot(true);
            return _status = TransactionStatus.RolledBack;
        }

        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status != TransactionStatus.Uninitialized;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;
        public void Dispose() { if (_status == TransactionStatus.Started) RollBack(); }
    }

    // A group spans several transactions; its snapshot is outside the transaction count.
    public class TransactionGroup : IDisposable
    {
        private readonly Document _document;
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        public TransactionGroup(Document document) : this(document, "") { }
        public TransactionGroup(Document document, string name) { _document = document; Name = name; }

        public string Name { get; private set; }
        public bool IsFailureHandlingForcedModal { get; set; }

        public TransactionStatus Start() => Start(Name);

        public TransactionStatus Start(string name)
        {
            if (_document.OpenTransactions > 0) throw new Exceptions.InvalidOperationException("A transaction is open in the document.");
            Name = name;
            _document.PushSnapshot();
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit() => End(false, TransactionStatus.Committed);
        /// <summary>
        /// Here Assimilate does exactly what Commit does. In Revit it also merges the group's
        /// transactions into one undo item under the group's name.
        /// </summary>
        public TransactionStatus Assimilate() => End(false, TransactionStatus.Committed);
        public TransactionStatus RollBack() => End(true, TransactionStatus.RolledBack);

        private TransactionStatus End(bool restore, TransactionStatus status)
        {
            if (_status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction group has not been started.");
            if (_document.OpenTransactions > 0) throw new Exceptions.InvalidOperationException("A transaction is still open in the group.");
            _document.PopSnapshot(restore);
            return _status = status;
        }

        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status != TransactionStatus.Uninitialized;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;
        public void Dispose() { if (_status == TransactionStatus.Started) RollBack(); }
    }
}

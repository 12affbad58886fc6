// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.ApplicationServices and .EditorInput): documents and the
// command line, not Autodesk's code. The user's mouse has no stand-in: selections are queued beforehand.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
    }

    public sealed class DocumentCollection
    {
        public Document? MdiActiveDocument { get; set; }

        /// <summary>Opens a new empty drawing named <paramref name="name"/> and makes it the active document.</summary>
        public Document Add(string name)
        {
            MdiActiveDocument = new Document(new Database(name));
            return MdiActiveDocument;
        }
    }

    public sealed class Document
    {
        internal Document(Database database)
        {
            Database = database;
            Editor = new Editor();
        }

        public Database Database { get; }
        public Editor Editor { get; }

        /// <summary>
        /// The returned lock does nothing on Dispose in this stub, unlike AutoCAD, which keeps the
        /// document locked until the lock is disposed.
        /// </summary>
        public DocumentLock LockDocument() => new DocumentLock();
    }

    public sealed class DocumentLock : IDisposable
    {
        public void Dispose()
        {
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        OK,
        Cancel
    }

    public sealed class Editor
    {
        private readonly Queue<ObjectId[]> _selections = new Queue<ObjectId[]>();

        public void WriteMessage(string message) => Console.Write(message);

        /// <summary>Queues what the user will pick at the next selection prompt.</summary>
        public void QueueSelection(params ObjectId[] ids) => _selections.Enqueue(ids);

        /// <summary>
        /// With no queued selection, this stub answers Cancel at once; AutoCAD waits for the user
        /// to pick.
        /// </summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions options)
        {
            WriteMessage("\n" + options.MessageForAdding + ": ");
            return _selections.Count == 0
                ? new PromptSelectionResult(PromptStatus.Cancel, null)
                : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(_selections.Dequeue()));
        }
    }

    public sealed class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; } = string.Empty;
    }

    public sealed class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet? value)
        {
            Status = status;
            Value = value;
        }

        public PromptStatus Status { get; }
        public SelectionSet? Value { get; }
    }

    public sealed class SelectionSet
    {
        private readonly ObjectId[] _ids;

        internal SelectionSet(ObjectId[] ids)
        {
            _ids = ids;
        }

        public ObjectId[] GetObjectIds() => (ObjectId[])_ids.Clone();
    }
}

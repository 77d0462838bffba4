/*
 * Internal exception for task failures that can carry the ID of the item being handled; the
 * constructors without an itemId leave ItemId at 0, and ItemId stays settable after construction.
 */
using System;

namespace SelraNia.EmailGateway.Logic.Tasks
{
    /// <summary>
    /// This class represents an internal task exception.
    /// </summary>
    class TaskException : ApplicationException
    {
        private Int64 itemId;

        public TaskException() { }
        public TaskException(string message) : base(message) { }
        public TaskException(string message, Exception innerException) : base(message, innerException) { }

        public TaskException(string message, Int64 itemId)
            : base(message)
        {
            this.itemId = itemId;
        }

        public TaskException(string message, Exception innerException, Int64 itemId)
            : base(message, innerException)
        {
            this.itemId = itemId;
        }

        public Int64 ItemId { get { return itemId; } set { itemId = value; } }
    }
}

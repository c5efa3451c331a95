/*
 * Exception for a write that hit duplicate keys, reporting which items were processed and which
 * were duplicates. Both sequences travel through binary serialization: GetObjectData stores them
 * by property name, and the protected constructor casts them back to IEnumerable<T>.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace NationalInstruments.Skyline.DataStore.Core
{
    [Serializable]
    public class ProviderDuplicateKeyException<T> : Exception
    {
        public ProviderDuplicateKeyException()
        {
        }

        public ProviderDuplicateKeyException(string message)
            : base(message)
        {
        }

        public ProviderDuplicateKeyException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected ProviderDuplicateKeyException(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
            // Reads back the values GetObjectData stored under these names; if they were stored as
            // null, the properties come back null.
            ProcessedItems = (IEnumerable<T>)info.GetValue(nameof(ProcessedItems), typeof(IEnumerable<T>));
            DuplicateItems = (IEnumerable<T>)info.GetValue(nameof(DuplicateItems), typeof(IEnumerable<T>));
        }

        public ProviderDuplicateKeyException(string message, IEnumerable<T> processedItems,
                                             IEnumerable<T> duplicateItems) : base(message)
        {
            ProcessedItems = processedItems;
            DuplicateItems = duplicateItems;
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            // The item sequences must be serializable, or this throws; the deserializing
            // constructor reads them back.
            info.AddValue(nameof(ProcessedItems), ProcessedItems);
            info.AddValue(nameof(DuplicateItems), DuplicateItems);

            base.GetObjectData(info, context);
        }

        /// <summary>
        /// Both sequences are public and settable, so they can be filled in or replaced after
        /// construction. Only the three-argument public constructor sets them; the other public
        /// constructors leave them null.
        /// </summary>
        public IEnumerable<T> ProcessedItems { get; set; }
        public IEnumerable<T> DuplicateItems { get; set; }
    }
}

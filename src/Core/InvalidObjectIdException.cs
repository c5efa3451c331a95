/*
 * Exception that carries the object id that was rejected, along with the standard message and
 * inner-exception constructors. The id survives binary serialization: GetObjectData writes it
 * under the ObjectId name, and the protected constructor reads it back.
 */
using System;
using System.Runtime.Serialization;

namespace NationalInstruments.Skyline.DataStore.Core
{
    [Serializable]
    public class InvalidObjectIdException : Exception
    {
        public InvalidObjectIdException()
        {
        }

        public InvalidObjectIdException(string message)
            : base(message)
        {
        }

        public InvalidObjectIdException(string message, Exception inner)
            : base(message, inner)
        {
        }

        public InvalidObjectIdException(string message, string objectId)
            : base(message)
        {
            ObjectId = objectId;
        }

        public InvalidObjectIdException(string message, string objectId, Exception inner)
            : base(message, inner)
        {
            ObjectId = objectId;
        }

        protected InvalidObjectIdException(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
            // Reads the entry that GetObjectData wrote. Constructors without an objectId leave
            // ObjectId null, and that null survives the round trip.
            ObjectId = info.GetString(nameof(ObjectId));
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            base.GetObjectData(info, context);
            // The deserializing constructor reads ObjectId back.
            info.AddValue(nameof(ObjectId), ObjectId);
        }

        public string ObjectId { get; }
    }
}

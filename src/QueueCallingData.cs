/*
 * Holds a call's queue, container, PBX identity, calling number and comment. The identifiers are
 * fixed at construction, while the number and the comment can be replaced later.
 */
using System;

namespace CALBEREL.Atlas.CallCenter
{
    public class QueueCallingData
    {
        public Guid QueueID { get; private set; }
        public Guid ContainerID { get; private set; }
        public ATGuid PbxGuid { get; private set; }
        public string CallingNumber { get; private set; }
        public string Comment { get; private set; }
        /// <summary>
        /// Stores the strings exactly as given, so null is kept here, unlike in the update methods.
        /// </summary>
        public QueueCallingData(Guid a_queueID, Guid a_containerID, ATGuid a_pbxGuid, string a_callingNumber, string a_comment)
        {
            QueueID = a_queueID;
            ContainerID = a_containerID;
            PbxGuid = a_pbxGuid;
            CallingNumber = a_callingNumber;
            Comment = a_comment;
        }

        /// <summary>
        /// Null becomes an empty string, so after this call CallingNumber is never null.
        /// </summary>
        public void UpdateCallingNumber(string a_newNumber)
        {
            CallingNumber = a_newNumber ?? string.Empty;
        }

        /// <summary>
        /// Null becomes an empty string, so after this call Comment is never null.
        /// </summary>
        public void UpdateComment(string a_newComment)
        {
            Comment = a_newComment ?? string.Empty;
        }
    }
}

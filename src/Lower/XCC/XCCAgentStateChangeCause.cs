/*
 * Tracks the causes behind an agent's state changes, plus one pending pre-request cause stamped
 * with the UTC time it was recorded. PreRequestCauseToCause moves the pending cause into the list
 * only within five seconds of AddPreRequestCause and drops it otherwise. Either way, the pending
 * slot is cleared afterwards.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace CALBEREL.Atlas.CallCenter.Lower.XCC
{
    internal class XCCAgentStateChangeCause
    {
        private InternalAgentChangeStateCause? _preRequestCause;
        private readonly List<InternalAgentChangeStateCause> _cause = new List<InternalAgentChangeStateCause>();

        /// <summary>
        /// MinValue marks that no cause is pending. RemovePreRequestCause restores it.
        /// </summary>
        private DateTime _preRequestDateTime = DateTime.MinValue;

        internal void AddPreRequestCause(InternalAgentChangeStateCause cause)
        {
            _preRequestCause = cause;
            _preRequestDateTime = DateTime.UtcNow;
        }
        internal void RemovePreRequestCause()
        {
            _preRequestCause = null;
            _preRequestDateTime = DateTime.MinValue;
        }

        internal void PreRequestCauseToCause()
        {
            // Example: a cause added at t and converted at t+4s is kept. The same cause converted
            // at t+6s is discarded.
            if (_preRequestCause == null || _preRequestDateTime.AddSeconds(5) < DateTime.UtcNow)
            {
                RemovePreRequestCause();
                return;
            }
            _cause.Add(_preRequestCause.Value);
            RemovePreRequestCause();
        }


        internal void AddCause(InternalAgentChangeStateCause cause)
        {
            if (_cause.Contains(cause))
                return;

            _cause.Add(cause);
        }

        internal void RemoveCause(InternalAgentChangeStateCause cause)
        {
            if (!_cause.Contains(cause))
                return;

            _cause.Remove(cause);
        }

        internal void ClearCause()
        {
            _cause.Clear();
        }

        internal bool HaveCause(InternalAgentChangeStateCause cause)
        {
            return _cause.Contains(cause);
        }
        internal bool IsEmpty()
        {
            return _cause.Count == 0;
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            foreach (var stateCause in _cause)
            {
                sb.Append($"{stateCause}; ");
            }
            var causeList = sb.ToString();

            // With Standard and AutoBreak listed, the trimmed text gives "Cause:[Standard;
            // AutoBreak;] PreRequestCause:". A null pending cause prints as nothing.
            return $"Cause:[{causeList.Trim()}] PreRequestCause:{_preRequestCause}";
        }
    }
}

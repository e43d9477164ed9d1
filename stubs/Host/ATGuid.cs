// Stand-in for the host server's identifier type CALBEREL.Atlas.ATGuid: not the host's code.
using System;

namespace CALBEREL.Atlas
{
    /// <summary>
    /// A GUID with value equality, as the host uses it for users, containers and objects.
    /// </summary>
    public sealed class ATGuid : IEquatable<ATGuid>
    {
        public static readonly ATGuid Empty = new ATGuid(System.Guid.Empty);

        public ATGuid(Guid a_guid)
        {
            Guid = a_guid;
        }

        public Guid Guid { get; private set; }

        public bool IsEmptyGuid
        {
            get { return Guid == System.Guid.Empty; }
        }

        public static ATGuid NewGuid()
        {
            return new ATGuid(System.Guid.NewGuid());
        }

        public static bool TryParse(string a_text, out ATGuid a_result)
        {
            Guid guid;
            bool ok = System.Guid.TryParse(a_text, out guid);
            a_result = ok ? new ATGuid(guid) : null;
            return ok;
        }

        public bool Equals(ATGuid a_other)
        {
            return !ReferenceEquals(a_other, null) && Guid == a_other.Guid;
        }

        public override bool Equals(object a_other)
        {
            return Equals(a_other as ATGuid);
        }

        public override int GetHashCode()
        {
            return Guid.GetHashCode();
        }

        public override string ToString()
        {
            return Guid.ToString();
        }

        public static bool operator ==(ATGuid a_left, ATGuid a_right)
        {
            return ReferenceEquals(a_left, null) ? ReferenceEquals(a_right, null) : a_left.Equals(a_right);
        }

        public static bool operator !=(ATGuid a_left, ATGuid a_right)
        {
            return !(a_left == a_right);
        }
    }
}

/*
 * Holds one outside member reference: the assembly display name, the declaring type's full name
 * and the member's text. Equality and hashing cover all three fields, so List.Contains can drop
 * duplicates, while ordering uses only the member text.
 */
using System;

namespace Zenterex.Tools
{
    class Reference : IComparable<Reference>
    {
        private string assembly;
        private string type;
        private string referenceName;

        internal Reference(string assembly, string type, string referenceName)
        {
            this.assembly = assembly;
            this.type = type;
            this.referenceName = referenceName;
        }

        public string Assembly
        {
            get { return assembly; }
        }

        public string Type
        {
            get { return type;  }
        }

        public string ReferenceName
        {
            get { return referenceName; }
        }

        public override bool Equals(object obj)
        {
            if( object.ReferenceEquals(this, obj) )
                return true; // fast path

            Reference other = obj as Reference;
            if (other == null)
                return false;

            return other.assembly == assembly && other.type == type && other.referenceName == referenceName;
        }

        public override int GetHashCode()
        {
            return assembly.GetHashCode() ^ type.GetHashCode() ^ referenceName.GetHashCode();
        }

        public int CompareTo(Reference other)
        {
            // Compares only the member text. References that differ only by assembly or type
            // compare as equal, but each list that gets sorted holds a single type from a single
            // assembly.
            return string.Compare(referenceName, other.referenceName);
        }
    }
}

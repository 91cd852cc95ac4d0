/*
 * Value-type wrapper around an array of payload fields with element-wise equality. A default
 * instance holds no array and behaves as empty for Count and enumeration, while implicit
 * conversion and the constructors supply the array.
 */
using System.Collections.Generic;

namespace Valvalix.HardwareAPI.Protocol
{
    public struct PayloadFieldCollection : IEnumerable<PayloadField>, System.IEquatable<PayloadFieldCollection>
    {
        private static PayloadField[] s_Empty = new PayloadField[0];

        /// <summary>
        /// Fields are compared by reference and in order; two null arrays are equal, but a null
        /// array never equals an empty one, so a default collection differs from one built from an
        /// empty array.
        /// </summary>
        private static bool CompareArgs(PayloadField[] args0, PayloadField[] args1)
        {
            if (args0 == null && args1 == null)
            {
                return true;
            }
            
            if (args0 == null || args1 == null)
            {
                return false;
            }

            if (args0.Length != args1.Length)
            {
                return false;
            }

            for (var i = 0; i < args1.Length; i++)
            {
                if (args0[i] != args1[i])
                {
                    return false;
                }
            }
            
            return true;
        }

        private PayloadField[] args { get; }
        public int Count => args?.Length ?? 0;
        /// <summary>
        /// Indexing a default collection throws IndexOutOfRangeException rather than
        /// NullReferenceException.
        /// </summary>
        public PayloadField this[int index] => args != null ? args[index] : throw new System.IndexOutOfRangeException();

        public static implicit operator PayloadFieldCollection(PayloadField[] array) => new PayloadFieldCollection(array);

        public static bool operator ==(PayloadFieldCollection a, PayloadFieldCollection b) => CompareArgs(a.args, b.args);

        public static bool operator !=(PayloadFieldCollection a, PayloadFieldCollection b) => !CompareArgs(a.args, b.args);

        
        /// <summary>
        /// A null array is replaced by an empty one, so collections made this way never hold null.
        /// </summary>
        internal PayloadFieldCollection(params PayloadField[] args)
        {
            this.args = args ?? new PayloadField[0];
        }

        internal PayloadFieldCollection(params (string, MessageDataType)[] args)
        {
            this.args = new PayloadField[args?.Length ?? 0];
            for (var i = 0; i < args.Length; i++)
            {
                this.args[i] = new PayloadField(args[i].Item1, args[i].Item2);
            }
        }
        

        /// <summary>
        /// Falls back to the shared empty array so a default collection enumerates nothing.
        /// </summary>
        public IEnumerator<PayloadField> GetEnumerator() => ((IEnumerable<PayloadField>)args ?? s_Empty).GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => args.GetEnumerator();

        public override bool Equals(object obj)
        {
            if (obj is PayloadFieldCollection collection)
            {
                return Equals(collection);
            }

            return false;
        }

        public override int GetHashCode()
        {
            // Combines each field's hash in order, so arrays equal under CompareArgs hash alike;
            // null and empty arrays both yield the seed value.
            var hashCode = -988844752;
            if (args != null)
            {
                for (var i = 0; i < args.Length; i++)
                {
                    hashCode = hashCode * -1521134295 + args[i].GetHashCode();
                }
            }
            return hashCode;
        }

        public bool Equals(PayloadFieldCollection other) => CompareArgs(args, other.args);
    }
}

/*
 * Wraps an account's string identifier as a value with equality by string content. Static
 * read/write routines put it on uLink network streams and uGameDB database streams as that single
 * string. AccountManager's static constructor registers these routines as codecs, so each decoded
 * ID is a new instance holding the same string.
 */
using System;
using uLink;
using uGameDB;

namespace uLobby
{
    public class AccountID : IAccount
    {
        public string value { get; private set; }

        /// <summary>
        /// An ID is its own IAccount.id, so code comparing IAccount.id values accepts a bare
        /// AccountID.
        /// </summary>
        AccountID IAccount.id
        {
            get { return this; }
        }

        public AccountID(string value)
        {
            Assert.ArgumentNotNull(value, "value");
            this.value = value;
        }

        #region Core

        internal static void _WriteToULinkStream(uLink.BitStream stream, object value, params object[] codecOptions)
        {
            stream.Write(((AccountID)value).value);
        }

        internal static object _ReadFromULinkStream(uLink.BitStream stream, params object[] codecOptions)
        {
            // Decoding goes through the constructor, so its null assertion also applies to the
            // string read from the stream.
            return new AccountID(stream.Read<string>());
        }

        internal static void _WriteToUGameDBStream(uGameDB.BitStream stream, object value, params object[] codecOptions)
        {
            stream.Write(((AccountID)value).value);
        }

        internal static object _ReadFromUGameDBStream(uGameDB.BitStream stream, params object[] codecOptions)
        {
            return new AccountID(stream.Read<string>());
        }

        public static bool operator ==(AccountID id1, AccountID id2)
        {
            // The object casts avoid recursing into this operator. Two nulls are equal; null
            // against non-null is not.
            if ((object)id1 == null)
                return (object)id2 == null;
            return id1.Equals(id2);
        }

        public static bool operator !=(AccountID id1, AccountID id2)
        {
            return !(id1 == id2);
        }

        public override bool Equals(object o)
        {
            // Requires exactly the same runtime type, so a subclass instance never equals a plain
            // AccountID, even with the same string.
            if (o == null || o.GetType() != GetType())
                return false;
            return value == ((AccountID)o).value;
        }

        public override int GetHashCode()
        {
            // Derived only from value, so IDs that are equal under Equals hash alike, for example
            // as Dictionary keys.
            return 391 + value.GetHashCode();
        }

        public override string ToString()
        {
            return value;
        }

        #endregion
    }
}

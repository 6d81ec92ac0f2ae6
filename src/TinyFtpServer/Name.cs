/*
 * Wraps a non-empty string as a value type whose equality, hashing and string conversion all
 * follow the wrapped text.
 */
using System;
using wstin;

namespace TinyFtpServer
{
    internal struct Name : IEquatable<Name>
    {
        private string nameValue;

        public Name(string name)
        {
            // Assigning default first clears every field, which lets the constructor then go
            // through the Value setter.
            this = default(Name);
            if (string.IsNullOrEmpty(name))
            {
                // Null and empty strings both fail, so a Name made through this constructor always
                // holds text.
                throw new ArgumentException("name");
            }
            this.Value = name;
        }

        public string Value
        {
            get
            {
                return this.nameValue;
            }
            private set
            {
                this.nameValue = value;
            }
        }

        public bool Equals(Name other)
        {
            // Compares ordinally and case-sensitively, so "Readme" and "readme" differ, while two
            // default Names (both null) are equal.
            return string.Equals(this.Value, other.Value);
        }

        public override bool Equals(object obj)
        {
            return obj is Name other && this.Equals(other);
        }

        public override int GetHashCode()
        {
            // On a default Name, Value is null, so this call throws.
            return this.Value.GetHashCode();
        }

        public static bool operator ==(Name left, Name right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(Name left, Name right)
        {
            return !left.Equals(right);
        }

        public static implicit operator string(Name @this)
        {
            return @this.Value;
        }

        public override string ToString()
        {
            return StringUtil.Format("Name: {0}", this.Value);
        }
    }
}

/*
 * Holds operating system details that serialize to JSON under lowercase names, with Parent left
 * out when null. Values are set only through the constructor or by subclasses. Equality and
 * hashing use the six other properties, so two instances that differ only in Parent are equal.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.DeviceClaims
{
    public class Os
    {
        [JsonPropertyName("name")]
        public string Name { get; protected set; }

        [JsonPropertyName("family")]
        public string Family { get; protected set; }

        [JsonPropertyName("version")]
        public string Version { get; protected set; }

        [JsonPropertyName("type")]
        public string Type { get; protected set; }

        [JsonPropertyName("platform")]
        public string Platform { get; protected set; }

        [JsonPropertyName("hostname")]
        public string Hostname { get; protected set; }

        [JsonPropertyName("parent")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string Parent { get; protected set; }

        public Os()
        {
        }

        public Os(string name, string family, string version, string type, string platform, string hostname,
            string parent = null)
        {
            Name = name;
            Family = family;
            Version = version;
            Type = type;
            Platform = platform;
            Hostname = hostname;
            Parent = parent;
        }

        /// <summary>
        /// Null and non-Os objects are unequal; subclass instances compare by the same six
        /// properties.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            var other = obj as Os;
            return other != null && Equals(other);
        }

        private bool Equals(Os other)
        {
            // string.Equals here is ordinal and case-sensitive, and two nulls compare equal.
            return string.Equals(Name, other.Name) && string.Equals(Family, other.Family) &&
                   string.Equals(Version, other.Version) && string.Equals(Type, other.Type) &&
                   string.Equals(Platform, other.Platform) && string.Equals(Hostname, other.Hostname);
        }

        public override int GetHashCode()
        {
            // Combines exactly the properties Equals compares, using multiply-by-397 and XOR with
            // a null counting as 0, so equal objects hash alike. Overflow wraps in the default
            // unchecked context.
            var hashCode = (Name != null ? Name.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (Family != null ? Family.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (Version != null ? Version.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (Type != null ? Type.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (Platform != null ? Platform.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (Hostname != null ? Hostname.GetHashCode() : 0);
            return hashCode;
        }
    }
}

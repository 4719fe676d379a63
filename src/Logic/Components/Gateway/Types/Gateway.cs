/*
 * Immutable, JSON-serializable description of one gateway with value equality. Two gateways are
 * equal only when Id, Address, Protocol and Weight all match, and the hash combines the same four
 * values so equal gateways hash alike.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types
{
    public readonly struct Gateway
    {
        public Gateway(string id, string address, string protocol, int weight)
        {
            Id = id;
            Address = address;
            Protocol = protocol;
            Weight = weight;
        }

        [JsonPropertyName("id")] public string Id { get; }
        [JsonPropertyName("address")] public string Address { get; }
        [JsonPropertyName("protocol")] public string Protocol { get; }
        [JsonPropertyName("weight")] public int Weight { get; }

        public override string ToString()
        {
            return $"Id: {Id}, Address: {Address}, Protocol: {Protocol}, Weight: {Weight}";
        }

        /// <summary>
        /// Static string.Equals compares ordinally, and a null string matches only another null.
        /// </summary>
        bool Equals(Gateway other)
        {
            return Weight == other.Weight && string.Equals(Protocol, other.Protocol) && string.Equals(Address, other.Address) && string.Equals(Id, other.Id);
        }

        public override bool Equals(object obj)
        {
            return obj is Gateway other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Starts from Weight, then for each string multiplies by 397 and XORs in that
                // string's hash, with null adding 0; unchecked lets the multiplication wrap
                // instead of throwing.
                int hashCode = Weight;
                hashCode = (hashCode * 397) ^ (Protocol != null ? Protocol.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Address != null ? Address.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Id != null ? Id.GetHashCode() : 0);
                return hashCode;
            }
        }

        /// <summary>
        /// Both operators defer to Equals, so == and != compare by value.
        /// </summary>
        public static bool operator ==(Gateway left, Gateway right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(Gateway left, Gateway right)
        {
            return !left.Equals(right);
        }
    }
}

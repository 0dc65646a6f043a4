/*
 * Binds a query-string value to a RaftItemId, and, when ItemType is set, rejects IDs of any other
 * item type.
 */
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Rafts;
using Privobex.Web.HttpArgs;

namespace Privobex.Otter.Rafts
{
    public sealed class RaftItemIdQueryStringArgumentAttribute : QueryStringArgumentAttribute
    {
        /// <summary>
        /// Null until ItemType is set, which means any item type is accepted; the getter hides this
        /// by returning the default.
        /// </summary>
        private RaftItemType? itemType;

        public RaftItemType ItemType
        {
            get => this.itemType.GetValueOrDefault();
            set => this.itemType = value;
        }

        protected override object ConvertFromString(Type targetType, string value)
        {
            if (targetType != typeof(RaftItemId))
                throw new InvalidOperationException("Can only convert to a RaftItemId");

            // Optional arguments use TryParse, so a bad value can give null instead of throwing; a
            // null result skips the type check.
            var result = this.IsOptional ? RaftItemId.TryParse(value) : RaftItemId.Parse(value);
            if (result != null && this.itemType != null && this.itemType != result.ItemType)
                throw new InvalidOperationException($"{nameof(this.ItemType)} must be {this.itemType}");

            return result;
        }

        protected override string ConvertToString(object value) => ((RaftItemId)value)?.ToString();
    }
}

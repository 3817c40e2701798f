/*
 * Converts OrderEventType values to and from their EnumMember wire keys by reflection. Every
 * member carries a distinct key, so FromKey(GetKey(x)) returns x.
 */
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace MelraVik.Common.Enums
{
    public static class OrderEventExtensions
    {
        public static string GetKey(this OrderEventType evt)
        {

            MemberInfo member = typeof(OrderEventType).GetMember(evt.ToString()).FirstOrDefault();
            EnumMemberAttribute attr = member?.GetCustomAttribute<EnumMemberAttribute>();
            // Falls back to the name. An undefined value such as 99 has no member, so it comes
            // back as "99".
            return attr?.Value ?? evt.ToString();
        }

        public static OrderEventType? FromKey(string key)
        {
            foreach (var field in typeof(OrderEventType).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                var attr = field.GetCustomAttribute<EnumMemberAttribute>();
                // The match is exact and case-sensitive: "orderClosed" finds OrderClosed, while
                // "OrderClosed" gives null.
                if (attr?.Value == key)
                {
                    return (OrderEventType)field.GetValue(null);
                }
            }
            return null;
        }
    }
}

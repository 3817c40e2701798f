/*
 * Maps entity change events to action event kinds: Created to Insert, Updated to Update, Removed
 * to Delete.
 */
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.MelraVik;


namespace MelraVik.Play.Converters
{
    public static class EventTypeConverter
    {
        public static ActionEventType ToActionEventType(this EntityEventType entityEventType)
        {
            switch (entityEventType)
            {
                case EntityEventType.Created:
                    return ActionEventType.Insert;
                case EntityEventType.Updated:
                    return ActionEventType.Update;
                case EntityEventType.Removed:
                    return ActionEventType.Delete;
                // Any other value, including an undefined cast, becomes Insert instead of
                // throwing.
                default:
                    return ActionEventType.Insert;
            }
        }
    }
}

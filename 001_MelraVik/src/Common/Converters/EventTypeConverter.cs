/*
 * Extension method that turns an entity event kind into the matching action kind.
 */
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.MelraVik;

namespace MelraVik.Common.Converters
{
    public static class EventTypeConverter
    {
        public static ActionEventType ToActionEventType(this EntityEventType entityEventType)
        {
            switch (entityEventType)
            {
                case EntityEventType.Create:
                    return ActionEventType.Created;
                case EntityEventType.Update:
                    return ActionEventType.Updated;
                case EntityEventType.Remove:
                    return ActionEventType.Removed;
                // Any other EntityEventType value falls back to Created instead of throwing, so an
                // unmapped kind is reported as a creation.
                default:
                    return ActionEventType.Created;
            }
        }
    }

}

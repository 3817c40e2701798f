/*
 * Carries the single required resource id for a lookup; the constructor rejects null but accepts
 * an empty string.
 */
using System;
using System.Runtime.Serialization;

namespace MelraVik.Play.Services.Contracts
{
    [DataContract]
    public class GetResourceByIdRequest
    {
        public GetResourceByIdRequest(string resourceId)
        {
            ResourceId = resourceId ?? throw new ArgumentNullException(nameof(resourceId));
        }

        [DataMember(IsRequired = true)]
        public string ResourceId { get; }
    }
}

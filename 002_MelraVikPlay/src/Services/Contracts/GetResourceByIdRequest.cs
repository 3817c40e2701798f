/*
 * Data-contract request that names one resource by id; the constructor throws on null, so
 * ResourceId is never null, though it can be blank.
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

/*
 * Fills text templates with values read by reflection from objects passed in by the caller. Five
 * readonly dictionaries map placeholder tokens to property paths. Each Get*VariableValue method
 * looks up one token in its dictionary and resolves the path through GetPropertyValueByPath,
 * returning the result's string form or null. Each Replace* method loops over one dictionary's
 * keys and substitutes every token, using an empty string when a value is missing. A path is a
 * dot-separated chain of property names, where a "First()" segment takes a collection's first
 * element and "A - B" computes a difference.
 */
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.View;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MelraVik.Play.Helpers
{
    /// <summary>
    /// Транслятор внутренних переменных.
    /// </summary>
    public class VariablesHelper
    {
        /// <summary>
        /// Returns null whenever obj or the path is empty, a named property is absent, a collection
        /// is empty or a difference cannot be computed; otherwise it returns the raw value, such as
        /// a DateTime, decimal or object, and callers convert it with ToString.
        /// </summary>
        private object GetPropertyValueByPath(object obj, string propertyPath)
        {
            if (obj == null || string.IsNullOrEmpty(propertyPath))
                return null;
            // A difference is handled only when the path splits into exactly two parts; any other
            // path falls through to the dot walk, where a segment containing " - " cannot match a
            // property name and yields null.
            if (propertyPath.Contains(" - "))
            {
                var parts = propertyPath.Split(new[] { " - " }, StringSplitOptions.None);
                if (parts.Length == 2)
                {
                    string left = parts[0].Trim();
                    string right = parts[1].Trim();
                    // "Now" on the left gives the whole minutes elapsed since the right-hand
                    // DateTime, measured against local DateTime.Now, and the int cast truncates
                    // toward zero, so a start 90.7 minutes ago gives 90; a non-DateTime value
                    // gives null.
                    if (left == "Now")
                    {
                        // Now - OpenTime
                        var rightValue = GetPropertyValueByPath(obj, right);
                        if (rightValue is DateTime rightDate)
                        {
                            return (int)(DateTime.Now - rightDate).TotalMinutes;
                        }
                        return null;
                    }
                    else
                    {
                        // Both sides go through ToString and decimal.TryParse, which uses the
                        // current culture; for example, ResultSum 1500 and ProcessedPaymentsSum
                        // 400 give 1100, and a null or non-numeric side gives null.
                        var leftValue = GetPropertyValueByPath(obj, left);
                        var rightValue = GetPropertyValueByPath(obj, right);
                        if (leftValue != null && rightValue != null &&
                            decimal.TryParse(leftValue.ToString(), out var leftNum) &&
                            decimal.TryParse(rightValue.ToString(), out var rightNum))
                        {
                            return leftNum - rightNum;
                        }
                        return null;
                    }
                }
            }
            // Each segment reads a public instance property of the current object, and a null
            // intermediate value ends the walk with null.
            var properties = propertyPath.Split('.');
            object currentObject = obj;
            for (int i = 0; i < properties.Length; i++)
            {
                string propName = properties[i].Trim();
                if (currentObject == null)
                    return null;
                // For "Tables.First().Number", splitting on dots yields "Tables", "First()",
                // "Number": "Tables" is read first, then the bare "First()" treats that current
                // object as the collection and moves to its first element. A prefixed form such as
                // "TablesFirst()" reads the named property instead, and an empty or non-enumerable
                // collection gives null.
                if (propName.EndsWith("First()"))
                {
                    string collectionPropName = propName.Replace("First()", "");
                    var collectionProperty = collectionPropName.Length == 0 ? null : currentObject.GetType().GetProperty(collectionPropName, BindingFlags.Public | BindingFlags.Instance);
                    if (collectionPropName.Length > 0 && collectionProperty == null)
                        return null;
                    var collection = (collectionProperty == null ? currentObject : collectionProperty.GetValue(currentObject)) as System.Collections.IEnumerable;
                    if (collection != null)
                    {
                        var enumerator = collection.GetEnumerator();
                        if (enumerator.MoveNext())
                        {
                            currentObject = enumerator.Current;
                        }
                        else
                        {
                            return null;
                        }
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    var propertyInfo = currentObject.GetType().GetProperty(propName, BindingFlags.Public | BindingFlags.Instance);
                    if (propertyInfo == null)
                        return null;
                    var value = propertyInfo.GetValue(currentObject);
                    // On the last segment only, a collection value is flattened into a
                    // comma-separated string. Each item contributes its public Name property when
                    // it has one, otherwise its ToString, and null items and null names are
                    // skipped. Strings are excluded because a string is itself enumerable.
                    if (i == properties.Length - 1)
                    {
                        var enumerable = value as System.Collections.IEnumerable;
                        if (enumerable != null && !(value is string))
                        {
                            var names = new List<string>();
                            foreach (var item in enumerable)
                            {
                                var nameProp = item?.GetType().GetProperty("Name", BindingFlags.Public | BindingFlags.Instance);
                                if (nameProp != null)
                                {
                                    var nameVal = nameProp.GetValue(item);
                                    if (nameVal != null)
                                        names.Add(nameVal.ToString());
                                }
                                else if (item != null)
                                {
                                    names.Add(item.ToString());
                                }
                            }
                            return string.Join(", ", names);
                        }
                    }
                    currentObject = value;
                }
            }
            return currentObject;
        }

        /// <summary>
        /// Two entries use the difference syntax: the unpaid sum subtracts processed payments from
        /// the result sum, and the wait time counts minutes since OpenTime.
        /// </summary>
        private readonly Dictionary<string, string> _orderVariablesDescriptions = new Dictionary<string, string>()
        {
            { "{{orderNumber}}", "Number" },
            { "{{orderExternalNumber}}", "ExternalNumber" },
            { "{{orderType}}", "OrderType" },
            { "{{orderServiceTypeText}}", "OrderServiceTypes" },
            { "{{orderResultSum}}", "ResultSum" },
            { "{{orderNotPaidSum}}", "ResultSum - ProcessedPaymentsSum" },
            { "{{orderGuestsCount}}", "EstimatedGuestsCount" },
            { "{{orderTableNumber}}", "Tables.First().Number" },
            { "{{orderSectionName}}", "Tables.First().Section.Name" },
            { "{{orderOpenedTime}}", "OpenTime" },
            { "{{orderWaitTimeMinutes}}", "Now - OpenTime" }
        };

        /// <summary>
        /// These paths are read directly from the object passed in, so that object must expose the
        /// Client* properties itself.
        /// </summary>
        private readonly Dictionary<string, string> _guestVariablesDescriptions = new Dictionary<string, string>()
        {
            { "{{guestName}}", "ClientName" },
            { "{{guestSurname}}", "ClientSurname" },
            { "{{guestFullName}}", "ClientFullName" },
            { "{{guestPhone}}", "ClientPhone" },
            { "{{guestCardNumber}}", "ClientCardNumber" }
        };

        /// <summary>
        /// "{{deliveryAddress}}" yields the Address object's own ToString, while the street, house
        /// and flat entries walk into that object.
        /// </summary>
        private readonly Dictionary<string, string> _deliveryVariablesDescriptions = new Dictionary<string, string>()
        {
            { "{{deliveryAddress}}", "Address" },
            { "{{deliveryStreet}}", "Address.Street.Name" },
            { "{{deliveryHouse}}", "Address.House" },
            { "{{deliveryFlat}}", "Address.Flat" },
            { "{{deliveryComment}}", "Comment" },
            { "{{deliveryExpectedTime}}", "ExpectedDeliverTime" },
            { "{{deliveryPredictedTime}}", "PredictedDeliveryTime" },
            { "{{deliveryCourierName}}", "Courier.Name" },
            { "{{deliveryServiceName}}", "OriginName" }
        };

        /// <summary>
        /// "Tables" is a final segment, so it resolves to the joined list of item names instead of
        /// a single table.
        /// </summary>
        private readonly Dictionary<string, string> _reserveVariablesDescriptions = new Dictionary<string, string>()
        {
            { "{{reserveClientName}}", "Client.Name" },
            { "{{reserveGuestsCount}}", "GuestsCount" },
            { "{{reserveTableNumbers}}", "Tables" },
            { "{{reserveEstimatedStartTime}}", "EstimatedStartTime" },
            { "{{reserveComment}}", "Comment" }
        };

        /// <summary>
        /// These paths expect the passed object to expose Organization and Department properties,
        /// even though the parameter is named order.
        /// </summary>
        private readonly Dictionary<string, string> _contextVariablesDescriptions = new Dictionary<string, string>()
        {
            { "{{restaurantName}}", "Organization.Name" },
            { "{{departmentName}}", "Department.Name" }
        };

        /// <summary>
        /// The template must be exactly one token, not text that contains one; an unknown token,
        /// empty input, a null object or an unresolved path gives null.
        /// </summary>
        public string GetOrderVariableValue(string template, object order)
        {
            if (string.IsNullOrEmpty(template) || order == null)
                return null;
            if (_orderVariablesDescriptions.TryGetValue(template, out var propertyPath))
            {
                var value = GetPropertyValueByPath(order, propertyPath);
                return value?.ToString();
            }
            return null;
        }

        /// <summary>
        /// Resolves a single guest token the same way, against the guest dictionary.
        /// </summary>
        public string GetGuestVariableValue(string template, object order)
        {
            if (string.IsNullOrEmpty(template) || order == null)
                return null;
            if (_guestVariablesDescriptions.TryGetValue(template, out var propertyPath))
            {
                var value = GetPropertyValueByPath(order, propertyPath);
                return value?.ToString();
            }
            return null;
        }

        /// <summary>
        /// Resolves a single delivery token the same way, against the delivery dictionary.
        /// </summary>
        public string GetDeliveryVariableValue(string template, object order)
        {
            if (string.IsNullOrEmpty(template) || order == null)
                return null;
            if (_deliveryVariablesDescriptions.TryGetValue(template, out var propertyPath))
            {
                var value = GetPropertyValueByPath(order, propertyPath);
                return value?.ToString();
            }
            return null;
        }

        /// <summary>
        /// Resolves a single reservation token the same way, against the reservation dictionary.
        /// </summary>
        public string GetReserveVariableValue(string template, object order)
        {
            if (string.IsNullOrEmpty(template) || order == null)
                return null;
            if (_reserveVariablesDescriptions.TryGetValue(template, out var propertyPath))
            {
                var value = GetPropertyValueByPath(order, propertyPath);
                return value?.ToString();
            }
            return null;
        }

        /// <summary>
        /// Resolves a single context token the same way, against the context dictionary.
        /// </summary>
        public string GetContextVariableValue(string template, object order)
        {
            if (string.IsNullOrEmpty(template) || order == null)
                return null;
            if (_contextVariablesDescriptions.TryGetValue(template, out var propertyPath))
            {
                var value = GetPropertyValueByPath(order, propertyPath);
                return value?.ToString();
            }
            return null;
        }

        /// <summary>
        /// Every order token's path is resolved on each call, even when the token is absent from
        /// the template. Tokens from the other groups are left in the text, and an empty template
        /// or null object is returned unchanged.
        /// </summary>
        public string ReplaceOrderVariables(string template, object order)
        {
            if (string.IsNullOrEmpty(template) || order == null)
                return template;
            foreach (var variable in _orderVariablesDescriptions.Keys)
            {
                var value = GetOrderVariableValue(variable, order);
                // string.Replace matches ordinally and case-sensitively and replaces all
                // occurrences, so "{{OrderNumber}}" stays as written, and an unresolved token is
                // removed rather than kept.
                template = template.Replace(variable, value ?? string.Empty);
            }
            return template;
        }

        /// <summary>
        /// Substitutes the delivery tokens with the same loop, leaving order and reservation tokens
        /// untouched.
        /// </summary>
        public string ReplaceDeliveryVariables(string template, object order)
        {
            if (string.IsNullOrEmpty(template) || order == null)
                return template;
            foreach (var variable in _deliveryVariablesDescriptions.Keys)
            {
                var value = GetDeliveryVariableValue(variable, order);
                template = template.Replace(variable, value ?? string.Empty);
            }
            return template;
        }

        /// <summary>
        /// Substitutes the reservation tokens with the same loop; "{{reserveTableNumbers}}" becomes
        /// the comma-joined list of item names.
        /// </summary>
        public string ReplaceReserveVariables(string template, object order)
        {
            if (string.IsNullOrEmpty(template) || order == null)
                return template;
            foreach (var variable in _reserveVariablesDescriptions.Keys)
            {
                var value = GetReserveVariableValue(variable, order);
                template = template.Replace(variable, value ?? string.Empty);
            }
            return template;
        }
    }
}

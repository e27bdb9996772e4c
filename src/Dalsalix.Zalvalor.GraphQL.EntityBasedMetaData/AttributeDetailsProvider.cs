/*
 * Maps a property's CLR type to AttrTypeDetails by testing, in order, arrays, unsupported types,
 * System collections, nullable wrappers and plain types. Element type names are checked against
 * ScalerTypes to set IsComplexObject, and NotSupportedTypes sets NotSupportedType. Nullable value
 * types are unwrapped by recursion.
 */
using System;
using System.Linq;
using Dalsalix.Zalvalor.GraphQL.EntityBasedMetaData;
using Dalsalix.Zalvalor.GraphQL.MetaDataModels;

namespace Dalsalix.Zalvalor.GraphQL.EntityBasedMetaData
{
    /// <summary>
    /// Provides details about attribute types.
    /// </summary>
    public static class AttributeDetailsProvider
    {
        /// <summary>
        /// Gets the details of the specified property type.
        /// </summary>
        /// <param name="propertyType">The type of the property.</param>
        /// <returns>An instance of <see cref="AttrTypeDetails"/> representing the details of the property type.</returns>
        public static AttrTypeDetails Get(Type propertyType)
        {
            var customTypeDetails = new AttrTypeDetails();
            // Arrays are tested first, so they are marked as collections even when their element
            // type, such as object, is unsupported. For example, int[] gives Int32, a collection
            // that is not a complex object.
            if (propertyType.IsArray)
            {
                customTypeDetails.IsCollection = true;
                customTypeDetails.ElementTypeName = propertyType.GetElementType().Name;
                customTypeDetails.ElementType = propertyType.GetElementType();
                customTypeDetails.IsComplexObject = !ScalerTypes.IsScaler(customTypeDetails.ElementTypeName);
                customTypeDetails.NotSupportedType = NotSupportedTypes.IsNotSupported(customTypeDetails.ElementType);
            }
            else if (NotSupportedTypes.IsNotSupported(propertyType))
            {
                customTypeDetails.ElementTypeName = propertyType.Name;
                customTypeDetails.ElementType = propertyType;
                customTypeDetails.NotSupportedType = true;
            }
            else if (propertyType.FullName.Contains("System.Collection"))
            {
                customTypeDetails.IsCollection = true;
                // Non-generic collections have no generic argument, so the element falls back to
                // object, which NotSupportedTypes then flags.
                var collectionType = propertyType.GetGenericArguments().FirstOrDefault() ?? typeof(object);
                customTypeDetails.ElementTypeName = collectionType.Name;
                customTypeDetails.ElementType = collectionType;
                customTypeDetails.IsComplexObject = !ScalerTypes.IsScaler(customTypeDetails.ElementTypeName);
                customTypeDetails.NotSupportedType = NotSupportedTypes.IsNotSupported(customTypeDetails.ElementType);
            }
            else if (propertyType.FullName.Contains("Nulla"))
            {
                // A type whose full name contains this text but is not a Nullable<T> keeps default
                // details.
                var underlyingType = Nullable.GetUnderlyingType(propertyType);
                var isNullable = underlyingType != null;
                if (isNullable)
                {
                    // For int? this returns the result for Int32, so nothing records that the type
                    // was nullable.
                    customTypeDetails = Get(propertyType.GetGenericArguments().First());
                }
            }
            else
            {
                customTypeDetails.IsCollection = false;
                customTypeDetails.ElementTypeName = propertyType.Name;
                customTypeDetails.ElementType = propertyType;
                // Any name outside the scalar list, such as Byte or a user class, counts as
                // complex.
                customTypeDetails.IsComplexObject = !ScalerTypes.IsScaler(customTypeDetails.ElementTypeName);
            }

            return customTypeDetails;
        }
    }
}

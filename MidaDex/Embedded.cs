/*
 * Declares an internal attribute with no members that can only be applied to classes.
 */
namespace Microsoft.Extensions.Validation.Embedded;
[System.AttributeUsage(System.AttributeTargets.Class)]
internal sealed class ValidatableTypeAttribute : System.Attribute;

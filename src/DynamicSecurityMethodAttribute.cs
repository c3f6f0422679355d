/*
 * Declares a memberless attribute that can be applied to methods, repeated on one method, and is
 * not inherited.
 */
namespace LorlaRia
{
    [System.AttributeUsage(System.AttributeTargets.Method, AllowMultiple = true, Inherited = false)]
    sealed class DynamicSecurityMethodAttribute : System.Attribute
    {
        public DynamicSecurityMethodAttribute() { }
    }
}

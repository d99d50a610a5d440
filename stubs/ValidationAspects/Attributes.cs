// Stand-in for the ValidationAspects library's parameter attributes. No package registry here serves
// it, and its checks come from build-time weaving, so these attributes only mark the parameters and
// check nothing.
using System;

namespace ValidationAspects
{
    [AttributeUsage(AttributeTargets.Parameter)]
    public class NotNullAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class GreaterThanAttribute : Attribute
    {
        public GreaterThanAttribute(double value)
        {
        }
    }
}

/*
 * Assembly-level attribute that holds one build tag string, which is empty when none is given.
 */
using System;

namespace StokesUI
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class AssemblyBuildTag : Attribute
    {
        public string BuildTag;

        public AssemblyBuildTag() : this(string.Empty)
        {
        }

        public AssemblyBuildTag(string tag)
        {
            BuildTag = tag;
        }
    }
}

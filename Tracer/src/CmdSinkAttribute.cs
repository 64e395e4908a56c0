/*
 * Tags a method or class with one or more command names that CmdRouter matches against.
 */
using System;

namespace Tracer
{
    [AttributeUsage (AttributeTargets.Method | AttributeTargets.Class)]
    public sealed class CmdSinkAttribute : Attribute
    {
        internal readonly String[] CmdTag;

        public CmdSinkAttribute (params string[] cmdtag) => CmdTag = cmdtag;
    }

}

// Stand-in for the Unity engine: plain code that lets the project's scripts run; not Unity.
// These namespaces are only imported by the scripts; one type each makes them exist.
using System;

namespace UnityEngine.Assertions
{
    public class AssertionException : Exception
    {
    }
}

namespace UnityEngine.Serialization
{
    public class FormerlySerializedAsAttribute : Attribute
    {
    }
}

namespace TMPro
{
    public class TMP_Text
    {
    }
}

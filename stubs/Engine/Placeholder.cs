namespace UnityEngine { internal static class EnginePlaceholder { } }

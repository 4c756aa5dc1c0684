using System.Collections.Generic;
using UnityEngine;

namespace S1Shared
{
    // Component queries handed back as plain lists, which the callers sort and walk.
    internal static class UnityQuery
    {
        public static List<T> GetComponentsInChildren<T>(Component component, bool includeInactive)
        {
            return new List<T>(component.GetComponentsInChildren<T>(includeInactive));
        }

        // The first T on the component's object or below it, or null.
        public static T InChildren<T>(this Component component) where T : Component
        {
            var all = GetComponentsInChildren<T>(component, false);
            return all.Count > 0 ? all[0] : null;
        }
    }
}

/*
 * Property attribute listing the types an object reference field may hold. Each listed type should
 * be an interface or derive from UnityEngine.Object; any other type is logged as an error but
 * still kept.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Valvalix.DeviceDashboard.UI
{
    [AttributeUsage(AttributeTargets.Field)]
    public class ObjectTypesAttribute : PropertyAttribute
    {
        private readonly Type[] m_Types;

        public System.Collections.Generic.IEnumerable<Type> types => m_Types.Select(t => t);

        public ObjectTypesAttribute(params Type[] types)
        {
            foreach (var badType in types.Where(t => !t.IsInterface && !typeof(UnityEngine.Object).IsAssignableFrom(t)))
            {
                Debug.LogError($"An ObjectTypes attribute was defined using the type {badType.Name}, but " +
                               $"{badType.Name} is not a derived type of UnityEngine.Object and is not an interface.");
            }
            
            m_Types = types;
        }

        public bool Accepts<T>(T objectReferenceValue) where T : UnityEngine.Object
        {
            // Null is always accepted, and a destroyed object also compares equal to null under
            // Unity's equality. Otherwise the object's runtime type must be assignable to a listed
            // type: a MeshRenderer passes a list containing Renderer, and an empty list rejects
            // every non-null object.
            return objectReferenceValue == null || m_Types.Where(t => t.IsAssignableFrom(objectReferenceValue.GetType())).Any();
        }
    }
}

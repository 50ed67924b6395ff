/*
 * Minimal object type with an Instantiate factory.
 */
using System;

namespace UnityShim
{
    public class ScriptableObject : UnityEngine.Object
    {
        public ScriptableObject()
        {
        }
        
        /// <summary>
        /// Returns a fresh instance; source is not read.
        /// </summary>
        public static ScriptableObject Instantiate( ScriptableObject source )
        {
            return new ScriptableObject();
        }
    }
}

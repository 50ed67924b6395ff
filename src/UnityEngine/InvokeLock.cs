/*
 * Declares an empty internal class with no members or behaviour.
 */
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Imaging;


namespace UnityEngine
{
    internal class InvokeLock
    {
      
    }
}

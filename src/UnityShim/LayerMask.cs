/*
 * Hands out layer numbers by name on first request: the first new name gets 0, the next gets 1,
 * and a repeated name returns its stored number.
 */
using System.Collections.Generic;

namespace UnityShim {
public class LayerMask
{
    private static int m_curIdx = 0;
    private static Dictionary<string, int> m_layerLookup = new Dictionary<string, int>();
    
    public static int NameToLayer(string name)
    {
        if (m_layerLookup.ContainsKey(name))
            return m_layerLookup[name];
        else
        {
            m_layerLookup.Add(name, m_curIdx++);
            return m_curIdx - 1;
        }
    }
}

}

/*
 * Component holding a light reference that it hands to the shadow cache from OnEnable.
 */
using UnityEngine;

namespace GaldaTro;

// Reports its light to the shadow cache each time it is enabled again.
internal sealed class LightWatch : MonoBehaviour
{
    internal Light Light;
    
    private void OnEnable()
    {
        if (Light != null)
            ShadowCache.LightEnabled(Light);
    }
}

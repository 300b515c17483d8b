/*
 * Names the five kinds of battle sound effect, from shout to death.
 */
using UnityEngine;

namespace MMO.Core
{

    public enum BattleSfxType
    {
        Shout,    
        Swing,    
        Cast,     
        Hurt,     
        Die,      
    }

   
}

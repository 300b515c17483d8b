/*
 * Holds Inspector-set background and fill images for an HP bar, without logic.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MMO.Battle
{
   

    public class HpBarBinding : MonoBehaviour
    {
        [Tooltip("血条背景（Image，深色）")]
        public Image back;
        [Tooltip("血条填充（Image，玩家绿/敌方红，Type=Filled 水平）")]
        public Image fill;

        
    }
}

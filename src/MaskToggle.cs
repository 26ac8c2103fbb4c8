using RoR2;
using UnityEngine;

namespace Kiera_Merc
{
    /// <summary>
    /// Toggles the active state of a descendant named Kiera_Mask whenever the plugin's Maskkeybind
    /// shortcut is pressed. Start searches for the target once, and only when a parent
    /// CharacterModel with a body exists; if no target is found, key presses do nothing.
    /// </summary>
    public class MaskToggle : MonoBehaviour
    {
        private string targetName = "Kiera_Mask";
        public bool toggleGameObjectActive = true;
        private KeyCode toggleKey = KeyCode.Alpha0;
    
        private GameObject targetGameObject;
    
        void Start()
        {
            CharacterModel characterModel = GetComponentInParent<CharacterModel>();
            
            
            if (characterModel && characterModel.body)
            {
                // Includes inactive children, so a hidden mask is still found, and the first name
                // match ends the search.
                Transform[] allChildren = GetComponentsInChildren<Transform>(true);
                
                foreach (Transform child in allChildren)
                {
                    if (child.name == targetName)
                    {
                      targetGameObject = child.gameObject;
                      return;  
                    }
                }
            }
             
        }

        private void Update()
        {
            if (Kiera_MercPlugin.Maskkeybind.Value.IsDown()) 
            {
                ToggleTarget();
            }
        }

        private void ToggleTarget()
        {
            if (toggleGameObjectActive && targetGameObject != null)
            {
                bool newState = !targetGameObject.activeSelf;
                targetGameObject.SetActive(newState);
            }
        }
    }
}

using RoR2;
using UnityEngine;
using System;
using System.Linq;
using System.Collections.Generic;

namespace Kiera_Merc
{
    public static class Helpers
    {
        static GameObject prefabHolder;
        /// <summary>
        /// Clones sit under an inactive DontDestroyOnLoad holder, so they outlive scene loads and
        /// their components get no Awake while stored. RemoveClone and InsertBones therefore run
        /// only on copies spawned later.
        /// </summary>
        public static GameObject ClonePrefab(GameObject gameObject)
        {
            if (!prefabHolder)
            {
                prefabHolder = new GameObject("PrefabHolder");
                GameObject.DontDestroyOnLoad(prefabHolder);
                prefabHolder.SetActive(false);
            }
            var clone = GameObject.Instantiate(gameObject, prefabHolder.transform);
            // Every later Instantiate of this clone adds "(Clone)", which RemoveClone strips in
            // Awake.
            clone.AddComponent<RemoveClone>();
            // Instantiate appended "(Clone)" here, and RemoveClone does not run on this inactive
            // clone, so the name is reset by hand.
            clone.name = gameObject.name;
            return clone;
            
        }
        
        /// <summary>
        /// Prefix match over active transforms, including the root itself. Returns the first hit in
        /// hierarchy order, or null.
        /// </summary>
        public static GameObject GetChildGameObject(GameObject fromGameObject, string withName)
        {
            foreach (var tr in fromGameObject.GetComponentsInChildren<Transform>())
            {
                if (tr.name.StartsWith(withName))
                    return tr.gameObject;
            }
            return null;
        }
        
        public static Transform GetChild(this Transform transform, int index, out Transform child)
        {
            return child = transform.GetChild(index);
        }
        
        /// <summary>
        /// Always adds a new component, even if one exists. On a clone from ClonePrefab the
        /// modifier runs before Awake, so fields it sets are in place when Awake runs.
        /// </summary>
        public static GameObject WithComponent<T>(this GameObject gameObject, Action<T> modifier = null) where T : Component
        {
            var c = gameObject.AddComponent<T>();
            modifier?.Invoke(c);

            return gameObject;
        }
        
        /// <summary>
        /// Does nothing, modifier included, when the object is null or already has the component.
        /// </summary>
        public static GameObject WithTryComponent<T>(this GameObject gameObject, Action<T> modifier = null) where T : Component
        {
            if (gameObject && !gameObject.GetComponent<T>())
            {
                var c = gameObject.AddComponent<T>();
                modifier?.Invoke(c);
            }

            return gameObject;
        }

        public static T ThrowIfEquals<T>(int index, string message, T value, T expected) where T : Enum
        {
            if (value.Equals(expected))
            {
                throw new ElementException(index, message);
            }

            return value;
        }
        
        /// <summary>
        /// Throws when the array is null or shorter than elementIndex + 1.
        /// </summary>
        public static T ThrowIfOutOfBounds<T>(int index, string message, T[] array, int elementIndex) where T : class
        {
            if (array == null || array.Length <= elementIndex)
            {
                throw new ElementException(index, message);
            }

            return array[elementIndex];
        }
        
        public static T ThrowIfNull<T>(int index, string message, T value) where T : class
        {
            if (value == null)
            {
                throw new ElementException(index, message);
            }

            return value;
        }
        
        /// <summary>
        /// Wraps any exception with the section label. A null action does nothing.
        /// </summary>
        public static void TryCatchThrow(string message, Action action)
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception e)
            {
                throw new FieldException(message, e);
            }
        }        
    }
    
	/// <summary>
	/// Cuts the last seven characters off the name without checking them. For example,
	/// "tail_root(Clone)" (16 chars) keeps 9 and becomes "tail_root".
	/// </summary>
	public class RemoveClone : MonoBehaviour
	{
        public void Awake()
        {
            var name = gameObject.name;
            
            //length of "(Clone)". we just need to find the index position for this constant, and subtract the offset
            var length = name.Length - "(Clone)".Length;
            
            gameObject.name = name.Substring(0, length);
        }
	} 
    
    public class FieldException : Exception
    {
        public FieldException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class ElementException : Exception
    {
        public int Index { get; }
        public ElementException(int index, string message) : base(message)
        {
            Index = index;
        }
    }
    
  
    // for GameObjectActivation
    /// <summary>
    /// Links the transform and its children to the root object bones
    /// </summary>
    public class InsertBones : MonoBehaviour
    {
        private readonly List<SkinnedMeshRenderer> modifiedRenderers = new List<SkinnedMeshRenderer>();
        
        // this will be the array of mesh renderers that will have bones inserted
        public List<string> rendererPaths = new List<string>();
        
        // this will be the array that is inserted
        public List<Transform> newBones = new List<Transform>();
        
        // after which bone in the root are the new bones being inserted
        public string afterPath;

        /// <summary>
        /// Needs a ModelSkinController above; without one this throws. Runs when a spawned copy
        /// becomes active.
        /// </summary>
        public void Awake()
        {
            var root = GetComponentInParent<ModelSkinController>().transform;
            var after = root.Find(afterPath);
            
            foreach (var childPath in rendererPaths)
            {
                var child = root.Find(childPath)?.GetComponent<SkinnedMeshRenderer>();
                
                if (child)
                {
                    var bones = child.bones;
                    // IndexOf gives -1 when the bone is missing, so index 0 means skip. Worked
                    // example: 10 bones, after at 4, 6 new bones gives index 5. The array grows to
                    // 16, elements 5..9 move to 11..15, and the new bones fill 5..10.
                    var index = Array.IndexOf(bones, after) + 1;
                    
                    // -1, + 1 because I want the index AFTER the element, yes I KNOW THIS IS AMAZING
                    if (index != 0)
                    {
                        // resizing the array so I can add more elements
                        Array.Resize(ref bones, bones.Length + newBones.Count);
                        
                        // copying the array so I can get a new element where the bone number would be
                        Array.Copy(bones, index, bones, index + newBones.Count, bones.Length - newBones.Count - index);
                        
                        // adding the new bones into the array
                        // not sure if this is needed but this part transforms the List object into a Transform[]
                        newBones.CopyTo(bones, index);
                        
                        // im inserting the bones into the skinned mesh renderer
                        child.bones = bones;
                        // Only renderers that were changed are kept, so OnDestroy undoes exactly
                        // those.
                        modifiedRenderers.Add(child);
                    }
                }
            }
        }

        // this will be removed when the game removes the skin because i destroy the object when its toggled off
        public void OnDestroy()
        {
            // Finds this transform, the first inserted bone, and shifts the rest back. Worked
            // example: index 5 in 16 bones moves 5 elements from 11 to 5, then shrinks the array
            // to 10.
            foreach (var child in modifiedRenderers)
            {
                if (child)
                {
                    var bones = child.bones;
                    var index = Array.IndexOf(bones, transform);
                    
                    Array.Copy(bones, index + newBones.Count, bones, index, bones.Length - index - newBones.Count);
                    Array.Resize(ref bones, bones.Length - newBones.Count);
                    
                    child.bones = bones;
                }
            }
            modifiedRenderers.Clear();
        }
    }
    
    // for MeshReplacements
    /// <summary>
    /// Links a object with the "dynamic bone colliders" to the "dynamic bones" it should bouce back from
    /// </summary>
    public class AddDynamicColliders : MonoBehaviour
    {
        // a list of circular bits that react to the dynamic bones
        public List<string> paths = new List<string>();
        
        /// <summary>
        /// Paths are relative to the ModelSkinController transform, and missing paths are skipped.
        /// Every DynamicBone on this object gets all the colliders found.
        /// </summary>
        public void Awake()
        {
            var root = GetComponentInParent<ModelSkinController>().transform;
            
            var dynamicBoneColliders = new List<DynamicBoneCollider>();
            foreach (var path in paths)
            {
                var t = root.Find(path);
                
                if (t)
                {
                    // weird that there isn't a singular GetComponent, but whatever dude
                    dynamicBoneColliders.AddRange(t.GetComponents<DynamicBoneCollider>());
                }
            }
            
            // this object will have the dynamic bones, so i get the component and add the bone colliders it needs to bonk against
            foreach (var dynBone in GetComponents<DynamicBone>())
            {
                dynBone.m_Colliders.AddRange(dynamicBoneColliders);
            }
        }
    }
}

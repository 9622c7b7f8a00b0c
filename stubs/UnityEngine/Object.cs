/*
 * Stand-in for the Unity engine (UnityEngine.Object): not the engine, just enough of it for the
 * plugin to run. A destroyed object equals null through ==, != and bool, while a plain reference
 * test still sees it; equality and hashing stay by reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None }

    public class Object
    {
        private static int s_nextId;
        private readonly int _id = --s_nextId;
        internal bool destroyed;

        private string _name = "";
        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        /// <summary>Marks the object gone at once; the frame loop sends the messages at its end.</summary>
        public static void Destroy(Object obj, float t)
        {
            if (obj == null) return;
            if (t > 0f) { Loop.Later(t, () => Destroy(obj)); return; }
            Loop.Destroy(obj);
        }
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)original.Clone();
        /// <summary>A copy of the game object placed there before its scripts wake.</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) => original.CloneAt(position, rotation);
        /// <summary>A copy of the object: a GameObject with its children and components, or a shallow copy.</summary>
        internal virtual Object Clone()
        {
            var copy = (Object)MemberwiseClone();
            typeof(Object).GetField(nameof(_id), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .SetValue(copy, --s_nextId);
            copy._name = _name + "(Clone)";
            return copy;
        }

        /// <summary>The objects of that type on active game objects, enabled or not.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();

        public static bool operator ==(Object x, Object y) => Alive(x) ? ReferenceEquals(x, y) : !Alive(y);
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => Alive(exists);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => _id;
        public override string ToString() => name;
        private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
    }
}

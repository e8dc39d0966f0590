/*
 * A single shared interactable that is moved onto whichever bush the player looks at and offers a
 * 1.5 s hold to search it. Its searched state comes from the bush index by quarter-meter key.
 * Finishing the hold sends the bush position and radius to the networking layer as a search
 * request.
 */
using UnityEngine;

namespace NightCamp.World
{
    // Persistent interactable pointed at by Bushes.FindLookedAt.
    internal class BushTarget : MonoBehaviour, IInteractibleConstant
    {
        static BushTarget instance;
        public static BushTarget Instance
        {
            get
            {
                // Created on first use and kept across scene loads, so later calls reuse the same
                // object.
                if (instance == null) { var go = new GameObject("NC_BushTarget"); DontDestroyOnLoad(go); instance = go.AddComponent<BushTarget>(); }
                return instance;
            }
        }

        float radius;
        Vector3Int key;

        public void Set(Vector3 center, float r, Vector3Int k) { transform.position = center; radius = r; key = k; }

        public bool holdOnFinish => false;
        public bool IsInteractible(Character interactor) => true;
        public void Interact(Character interactor) { }
        public void HoverEnter() { }
        public void HoverExit() { }
        public Vector3 Center() => transform.position;
        public Transform GetTransform() => transform;
        public string GetName() => "Bush";
        public string GetInteractionText() => Searched ? "Already searched" : "Search for branches";

        bool Searched => Bushes.IsSearched(key);
        public bool IsConstantlyInteractable(Character interactor) => !Searched;
        public float GetInteractTime(Character interactor) => 1.5f;
        public void Interact_CastFinished(Character interactor)
        {
            // Checked again because the bush may have been marked searched while the hold was
            // running.
            if (!Searched) Net.ModNet.RequestSearchBush(transform.position, radius);
        }
        public void CancelCast(Character interactor) { }
        public void ReleaseInteract(Character interactor) { }
    }
}

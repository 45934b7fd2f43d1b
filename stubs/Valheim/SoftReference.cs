// Stand-in for the game (assembly_valheim): an asset loaded on demand; here the asset is held from the start.
using UnityEngine;

namespace SoftReferenceableAssets
{
    public struct SoftReference<T> where T : Object
    {
        public int m_assetID;
        private T m_asset;

        public SoftReference(T asset)
        {
            m_asset = asset;
            m_assetID = asset ? asset.GetInstanceID() : 0;
        }

        public bool IsValid => m_asset;

        public bool IsLoaded => IsValid;

        public T Asset => m_asset;

        public string name => IsValid ? m_asset.name : "";

        public void Load()
        {
        }

        public void LoadAsync()
        {
        }

        public void Release()
        {
        }
    }
}

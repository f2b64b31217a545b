/*
 * Stores readme data as a ScriptableObject asset: icon, title, a layout flag and serializable
 * heading, text and link sections.
 */
using System;
using UnityEngine;

namespace StarterAssets
{
    public class Readme : ScriptableObject
    {
        public Texture2D icon;
        public string title;
        public Section[] sections;
        public bool loadedLayout;

        [Serializable]
        public class Section
        {
            public string heading, text, linkText, url;
        }
    }
}

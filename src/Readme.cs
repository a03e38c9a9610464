/*
 * Stores a readme as an asset: a title, an icon, three style sheets and a list of text sections,
 * with no logic of its own.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

public class Readme : ScriptableObject
{
    public StyleSheet commonStyle;
    public StyleSheet darkStyle;
    public StyleSheet lightStyle;
    public Texture2D icon;
    public String title;
    public Section[] sections;

    /// <summary>
    /// Serializable, so Unity saves each section inside the asset's sections array.
    /// </summary>
    [Serializable]
    public class Section
    {
        public String heading;
        public String text;
        public String linkText;
        public String url;
    }
}

// Stand-in for the game (Landfall.TABS): the unit editor's colour palette: every swatch
// (colour, material, index) and the swatches sorted into categories.
using System;
using UnityEngine;

[Serializable]
public class ColorPaletteData
{
    public Color m_color;
    public Material m_material;
    public int ColorIndex;
}

public class UnitEditorColorPalette : ScriptableObject
{
    [Serializable]
    public class ColorPaletteCatagory
    {
        public enum CatagoryType { Color }

        public string name;
        public CatagoryType Cataogry;
        public ColorPaletteData[] Colors = new ColorPaletteData[0];
    }

    [Serializable]
    public class ParentCatagories
    {
        public string name;
        public ColorPaletteCatagory[] colorPaletteCatagories = new ColorPaletteCatagory[0];
    }

    public ColorPaletteData[] Colors = new ColorPaletteData[0];
    public ParentCatagories[] ColorPaletteParentCatagories = new ParentCatagories[0];
}

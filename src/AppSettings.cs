/*
 * Holds the display settings and maps them to and from XML, with a Settings root element and one
 * element per persisted property. The constructor gives every field a default. SetSpriteLocations
 * later builds the sprite position array, either at random or from a fixed layout of twelve
 * points. The texture file list and the position array are excluded from XML, so they always come
 * from code and never from a saved file.
 */
using System;
using System.Xml.Serialization;
using Microsoft.WindowsMobile.DirectX;

namespace Diamond_Hologram_MD3DM
{
  [XmlRoot("Settings")]
  public class AppSettings
  {
    private bool _reverseAxis;
    private int _smoothingValue;
    private int _tiltDistance;

    private bool _userandomsprites;
    private int _randomspriteCount;

    private string[] _texturePaths;
    private int _selectedTextureIndex;
    private bool _customTexture;
    private string _customTexturePath;

    /// <summary>
    /// Stays null until SetSpriteLocations runs, because the constructor never assigns it.
    /// </summary>
    private Vector3[] _positions;

    [XmlElement("ReverseAxis")]
    public bool ReverseAxis
    {
      get { return _reverseAxis; }
      set { _reverseAxis = value; }
    }
    [XmlElement("SmoothingValue")]
    public int SmoothingValue
    {
      get { return _smoothingValue; }
      set { _smoothingValue = value; }
    }
    [XmlElement("TiltDistance")]
    public int TiltDistance
    {
      get { return _tiltDistance; }
      set { _tiltDistance = value; }
    }
    [XmlElement("UseRandomSprites")]
    public bool UseRandomSprites
    {
      get { return _userandomsprites; }
      set { _userandomsprites = value; }
    }
    [XmlElement("RandomSpriteCount")]
    public int RandomSpriteCount
    {
      get { return _randomspriteCount; }
      set { _randomspriteCount = value; }
    }
    [XmlElement("SelectedTextureIndex")]
    public int SelectedTextureIndex
    {
      get { return _selectedTextureIndex; }
      set { _selectedTextureIndex = value; }
    }
    [XmlElement("CustomTextureUsed")]
    public bool CustomTextureUsed
    {
      get { return _customTexture; }
      set { _customTexture = value; }
    }
    [XmlElement("CustomTexturePath")]
    public string CustomTexturePath
    {
      get { return _customTexturePath; }
      set { _customTexturePath = value; }
    }

    /// <summary>
    /// Not serialized, so the texture list always comes from the constructor and the saved
    /// SelectedTextureIndex is an index into it.
    /// </summary>
    [XmlIgnore]
    public string[] TexturePaths
    {
      get { return _texturePaths; }
      set { _texturePaths = value; }
    }
    [XmlIgnore]
    public Vector3[] Positions
    {
      get { return _positions; }
      set { _positions = value; }
    }

    /// <summary>
    /// XmlSerializer creates the object through this parameterless constructor before it applies
    /// the stored elements, so any element missing from a saved file keeps the default set here.
    /// </summary>
    public AppSettings()
    {
      // Setup all the defaults for the file..

      _reverseAxis = false;
      _smoothingValue = 4;
      _tiltDistance = 5;

      _userandomsprites = false;
      _randomspriteCount = 8;
  
      // With the list below, index 6 selects red_target.png.
      _selectedTextureIndex = 6;
      _customTexture = false;
      _customTexturePath = String.Empty;

      _texturePaths = new string[9];
      _texturePaths[0] = "blue_target.png";
      _texturePaths[1] = "earth.png";
      _texturePaths[2] = "fog.png";
      _texturePaths[3] = "glow.png";
      _texturePaths[4] = "mars.png";
      _texturePaths[5] = "moon.png";
      _texturePaths[6] = "red_target.png";
      _texturePaths[7] = "smile.png";
      _texturePaths[8] = "star.png";
    }

    public void SetSpriteLocations(float gridDepth, float aspect)
    {
      if (_userandomsprites)
      {
        Random rd = new Random();

        // With a count of 0 the array is empty and the loop never runs. The float division below
        // then gives infinity, but that value is never used.
        _positions = new Vector3[_randomspriteCount];

        float activeSpace = 1.5f;
        // The 1.5 span is split into equal depth slots. With the default count of 8, each step in
        // i lowers Z by 0.1875, so Z runs from 1.25 at i = 0 down to -0.0625 at i = 7.
        float increment = activeSpace / _randomspriteCount;

        for (int i = 0; i < _randomspriteCount; i++)
        {
          // rd.Next(1000) / 1000 lies in [0, 0.999]. After subtracting 0.5 and scaling, X spans
          // about ±0.35 times aspect and Y about ±0.35, while Z is the depth slot minus 0.25.
          _positions[i] = new Vector3(0.7f * aspect * ((float)rd.Next(1000) / 1000 - 0.5f),
                                      0.7f             * ((float)rd.Next(1000) / 1000 - 0.5f),
                                      (activeSpace - (i * increment)) - 0.25f);

          // The extra 0.8 factor narrows the spread to about ±0.28 times aspect in X and ±0.28 in
          // Y.
          _positions[i].X *= 0.8f;
          _positions[i].Y *= 0.8f;
        }      
      }
      else
      {
        // Setup the default positions..

        _positions = new Vector3[12];
        // Z steps by 0.05, from 0.00 at index 11 to 0.55 at index 0. Lower indices sit deeper, as
        // they do in the random layout.
        _positions[11] = new Vector3(+0.15f, +0.05f, +0.00f);
        _positions[10] = new Vector3(-0.005f, +0.27f, +0.05f);
        _positions[9] = new Vector3(-0.10f, -0.105f, +0.10f);
        _positions[8] = new Vector3(-0.29f, +0.10f, +0.15f);
        _positions[7] = new Vector3(-0.15f, -0.27f, +0.20f);
        _positions[6] = new Vector3(+0.20f, +0.20f, +0.25f);
        _positions[5] = new Vector3(-0.29f, +0.23f, +0.30f);
        _positions[4] = new Vector3(-0.23f, -0.15f, +0.35f);
        _positions[3] = new Vector3(+0.26f, -0.15f, +0.40f);
        _positions[2] = new Vector3(-0.127f, +0.22f, +0.45f);
        _positions[1] = new Vector3(+0.05f, -0.26f, +0.50f);
        _positions[0] = new Vector3(+0.10f, +0.15f, +0.55f);
      }
    }
  }
}

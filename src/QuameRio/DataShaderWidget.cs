/*
 * Draws a padded rectangle through a custom shader program whose input is a one-row texture
 * holding one byte per item of a data source. The property setters only record values. _Update
 * then applies them in a fixed order: data subscription and texture rebuild first, then the sRGB
 * blend mode, then shader compilation. Texture rebuilds either overwrite the existing texture in
 * place or pass a newly loaded one to DataTextureLoaded. DataTextureLoaded swaps the texture and
 * requests layout, and OnLayout then shows the render node only while a data texture exists.
 * Uniforms from method_set_uniform live in one dictionary that each compiled shader shares by
 * reference.
 */
using Base;

using System;
using System.Collections.Generic;
using System.Security;
using System.Runtime.CompilerServices;
using Zendazo.Runtime;

namespace QuameRio {
/***********************************************************
 * DataShaderWidget
 ***********************************************************/

[ZendazoObject("datashader")]
public class DataShaderWidget : Widget {

    /// <summary>
    /// The one render node for the shaded rectangle; OnLayout adds it to or removes it from
    /// Nodes.Self depending on whether a data texture exists.
    /// </summary>
    private RenNode _renNode;

    /*********************************
     * Properties
     *********************************/

    private IDataSource _data;
    private DataSourceZendazoProperty _dataProp;
    
    [ZendazoProperty("data")]
    public object _dataeq { set { _dataProp.Set(this, value); } }
    public IDataSource property_data { get { return _data; } }

    /// <summary>
    /// Subscribed to the current data source's Changed event in _Update, so every change to the
    /// data rebuilds the texture.
    /// </summary>
    private void evc_datachanged(IDataSource dataSource) {
        Log.WriteDebug("dataSource changed: " + dataSource);
        UpdateDataTexture();
    }

    /*********************************
     * GPU program
     *********************************/

    private DeviceTexture _dataTexture;
    private DeviceShaderProgram _dataShader;
    private StringZendazoProperty _shaderProp;
    private BoolZendazoProperty _srgbProp;

    [ZendazoProperty("shader", Type=typeof(string))]
    public object __shaderProp {
        set {
            _shaderProp.Set(this, value);
        }
    }
    public string property_shader {
        get {
            return _shaderProp.Value;
        }
        set {
            _shaderProp.Set(this, value);
        }
    }

    /// <summary>
    /// Each compiled shader gets this same dictionary as its UniformDict, so set_uniform calls made
    /// before or after a compile change the current shader's uniforms without recompiling.
    /// </summary>
    private Dictionary<string, object> _uniformDict;

    [ZendazoProperty("srgb", Type=typeof(bool))]
    public object __srgbProp {
        set {
            _srgbProp.Set(this, value);
        }
    }

    /*********************************
     * Constructor
     *********************************/

    [ZendazoConstructor]
    public DataShaderWidget(Engine engine, LoadContext loadcontext) : base(engine, loadcontext, "datashader") {
        EnsureSelfNode();
        _renNode = new RenNode(this);
        Nodes.Self.Add(_renNode);
        _uniformDict = new Dictionary<string, object>();

        /* Create a default white basis for the shader. */
        RenNodeHelper.NewRectangle(_renNode, ColorCache.White);
        // Until data arrives, the rectangle samples the single solid pixel of a one-pixel image;
        // both UV corners point at that same texel.
        var tex = loadcontext.SolidSinglePixelImage.Texture;
        RenNodeHelper.SetTexture(_renNode, tex);
        RenNodeHelper.SetRectangleTexture(_renNode, tex.SingleSolidPixelU, tex.SingleSolidPixelV,
                                                tex.SingleSolidPixelU, tex.SingleSolidPixelV);
    }

    protected override void _Dispose() {
        base._Dispose();
        // Unsubscribes so later changes to the data source no longer call back into this disposed
        // widget.
        if (_data != null) _data.Changed -= evc_datachanged;
        _dataProp.Dispose();
        _dataTexture?.Dispose();
        _dataShader?.Dispose();
    }

    /// <summary>
    /// Doubles are narrowed to float and floats are stored as is. Strings are parsed as colors into
    /// four floats, linear R, G and B plus alpha scaled to 0..1 (for example, alpha 255 becomes
    /// 1.0). Any other type is logged and leaves the earlier value for that name unchanged.
    /// </summary>
    public void method_set_uniform(string name, object value) {
        switch (value) {
        case double r:
            _uniformDict[name] = (float)r;
            break;
        case float r:
            _uniformDict[name] = r;
            break;
        case string v: // A string is passed as a hex coded color.
            var c = LoadContext.ParseColor(v, true);
            _uniformDict[name] = new [] { OGLColor.GetLinearRf(c), OGLColor.GetLinearGf(c),
                                          OGLColor.GetLinearBf(c), c.A / 255f };
            break;
        default:
            Log.WriteError($"Unhandled value type in set_uniform: {name}, {value.GetType()}: {value}");
            break;
        }
    }

    /*********************************
     * _Update
     *********************************/

    protected override void _Update() {
        base._Update();
        if (_dataProp.IfDirtyDoClean()) {
            // Detaches from the old source before taking the new one, so only the current source
            // can trigger texture rebuilds.
            if (_data != null) _data.Changed -= evc_datachanged;
            _data = _dataProp.Value;
            if (_data != null) {
                _data.Changed += evc_datachanged;
                UpdateDataTexture();
            }
        }
        if (_srgbProp.IfDirtyDoClean()) {
            // When sRGB is true the node blends with LINEAR_DST; when false it uses STANDARD.
            _renNode.BlendColorspace = _srgbProp.Value ? BlendColorspace.LINEAR_DST : BlendColorspace.STANDARD;
            _renNode.MarkDirty();
        }
        if (_shaderProp.IfDirtyDoClean()) {
            UpdateShader();
        }
    }

    /*********************************
     * UpdateDataTexture
     *********************************/

    private void DataTextureLoaded(DeviceTexture texture, ulong group, int memsize,
                                   float u1, float v1, float u2, float v2,
                                   int origw, int origh) {
        // The old texture is disposed only when it compares as different from the incoming one, so
        // a callback that delivers the texture already in use does not dispose it.
        if (_dataTexture != null && _dataTexture.CompareTo(texture) != 0) {
            _dataTexture.Dispose();
        }
        _dataTexture = texture;
        RenNodeHelper.SetTexture(_renNode, texture);
        RenNodeHelper.SetRectangleTexture(_renNode, u1, v1, u2, v2);
        if (texture != null)
            Log.WriteTrace($"{Name} texture loaded: {texture.Id}, {memsize} bytes.");
        // Layout is needed because OnLayout decides from _dataTexture whether the node is shown at
        // all.
        RequestLayout();
    }

    /// <summary>
    /// Each item goes through Convert.ToByte, which throws for values outside 0..255 and rounds
    /// fractional doubles to the nearest integer, for example 3.6 becomes 4.
    /// </summary>
    private static byte[] GetBytesFromDataSource(IDataSource dataSource) {
        int count = dataSource.Count;
        var array = new byte[count];
        for (int i = 0; i < count; ++i) {
            array[i] = Convert.ToByte(dataSource[i]);
        }
        return array;
    }

    private unsafe void UpdateDataTexture() {
        var data = _data;
        // A null source and an empty source both count as 0 here and take the clearing branch.
        if ((data?.Count ?? 0) > 0) {
            var array = GetBytesFromDataSource(data);
            // The texture is updated in place only when its width equals the item count. For
            // example, 256 items with a 256-wide texture overwrite the 256x1 region, while 300
            // items load a new 300x1 RAW_R8 texture instead.
            if (_dataTexture != null && _dataTexture.Width == array.Length) {
                // Pinning keeps the array at a fixed address while Update reads it through the raw
                // pointer.
                fixed (byte* arr = array) {
                    _dataTexture.Update(0, 0, array.Length, 1, (IntPtr)arr, true);
                    _renNode.MarkDirty();
                }
            } else {
                Engine.DeviceTarget.LoadImageIntoTexture(array, array.Length, 1, 
                                                         true, false, false, false,
                                                         null, DataTextureLoaded, false,
                                                         TextureDataEncoding.RAW_R8, true);
            }
        } else {
            Log.WriteDebug($"Data shader widget {Name} null/empty data");
            // Passing null through the load callback sets _dataTexture to null and requests
            // layout, so OnLayout removes the node.
            DataTextureLoaded(null, 0, 0, 0, 0, 0, 0, 0, 0);
        }
    }

    /*********************************
     * UpdateShader
     *********************************/

    private void UpdateShader() {
        var sourceCode = _shaderProp.Value;
        Log.WriteDebug($"Shader update: " + sourceCode);
        var shader = Engine.DeviceTarget.CompileShaderProgram(Name, sourceCode);
        // A null program from compilation gets no uniforms and clears the node's custom shader
        // below.
        if (shader != null)
            shader.UniformDict = _uniformDict;
        // The previous program is disposed only after the replacement has been compiled.
        _dataShader?.Dispose();
        _renNode.CustomShader = _dataShader = shader;
        _renNode.MarkDirty();
    }

    /*********************************
     * OnMeasure
     *********************************/

    protected override void OnMeasure(Mezz mw, Mezz mh, RectangleF clip) {
        var engine = Engine;
        var padding = GetPadding();
        float totalpaddingw = padding.TotalWidth;
        float totalpaddingh = padding.TotalHeight;

        // The content adds no intrinsic size, so only the total padding is resolved against the
        // width and height measure specs.
        SetMeasureSize(Mezz.Resolve(totalpaddingw, mw, engine),
                       Mezz.Resolve(totalpaddingh, mh, engine));
    }

    /*********************************
     * OnLayout
     *********************************/

    protected override void OnLayout(float x, float y, float w, float h,
                                     float scrolledx, float scrolledy,
                                     float clipx, float clipy, float clipw, float cliph) {
        base.OnLayout(x, y, w, h, scrolledx, scrolledy, clipx, clipy, clipw, cliph);
        /* Set our size, or remove if no data. */
        if (_dataTexture != null) {
            // Geometry is reset on every layout, so the rectangle follows the widget's current
            // bounds.
            RenNodeHelper.SetRectangle(_renNode, x, y, w, h);
            _renNode.MarkDirtyGeometry();
            Nodes.Self.Add(_renNode);
        } else {
            Nodes.Self.Remove(_renNode);
        }
    }
}
} /* QuameRio */

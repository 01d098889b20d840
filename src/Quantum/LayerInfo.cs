using System.Collections.Generic;

namespace Quantum
{
  /// <summary>
  /// Represents a matrix of layers which contains data about which layers are set to collide.
  /// Should not use this type unless you need a self contained matrix
  /// </summary>
  public sealed class LayerInfo {
    private int[] _defaultMatrix;
    public int[] DefaultLayerMatrix => _defaultMatrix;
    private Dictionary<string, int> _nameToIndex = new Dictionary<string, int>();
    private Dictionary<int, string> _indexToName = new Dictionary<int, string>();

    /// <summary>
    /// Instantiates a LayerMatrix
    /// </summary>
    /// <param name="layers">string list of layer names</param>
    /// <param name="defaultMatrix">default collision matrix</param>
    public LayerInfo(string[] layers, int[] defaultMatrix) {
      // The field initialisers have already run, so this branch only clears the empty
      // dictionaries.
      if (_nameToIndex == null) {
        _nameToIndex = new Dictionary<string, int>();
      }
      else {
        _nameToIndex.Clear();
      }

      if (_indexToName == null) {
        _indexToName = new Dictionary<int, string>();
      }
      else {
        _indexToName.Clear();
      }

      _defaultMatrix = defaultMatrix;

      if (_defaultMatrix == null || _defaultMatrix.Length == 0)
        InternalLogStreams.LogError?.Log("Layer matrix is invalid or empty, make sure your SimulationConfig has valid physics layers");

      if (layers == null || layers.Length == 0)
        InternalLogStreams.LogError?.Log("Layer list is invalid or empty, make sure your SimulationConfig has valid physics layers");
      
      // A null layers array is logged and then throws here on Length. Empty names are skipped and
      // leave gaps, so the index always matches the position in the array.
      for (int i = 0; i < layers.Length; ++i) {
        if (string.IsNullOrEmpty(layers[i])) {
          continue;
        }

        // A duplicate layer name throws ArgumentException from Dictionary.Add.
        _nameToIndex.Add(layers[i], i);
        _indexToName.Add(i, layers[i]);
      }
    }

    /// <summary>
    /// Check if a layer with the given name exists.
    /// </summary>
    /// <param name="name">The case-sensitive layer name to check for.</param>
    public bool LayerExists(string name) {
      return _nameToIndex.ContainsKey(name);
    }

    /// <summary>
    /// Given the name of a layer, returns layer index or -1 if the layer name is not found.
    /// </summary>
    public int GetLayerIndex(string name) {
      if (_nameToIndex.TryGetValue(name, out var result)) {
        return result;
      }
      return -1;
    }

    /// <summary>
    /// Given the name of a layer, returns the layer mask or 0 if the layer name is not found.
    /// </summary>
    public int GetLayerMask(string layer) {
      int layerMask = 0;
      var index0 = GetLayerIndex(layer);
      if ( index0 != -1 ) {
        // Assumes indices 0..31. A shift by 32 or more wraps in C#, so the bit lands on a lower
        // layer.
        layerMask |= 1 << index0;
      }
      return layerMask;
    }

    public int GetLayerMask(string layer0, string layer1) {
      int layerMask = 0;
      var index0 = GetLayerIndex(layer0);
      var index1 = GetLayerIndex(layer1);

      if ( index0 != -1 ) {
        layerMask |= 1 << index0;
      }
      if ( index1 != -1 ) {
        layerMask |= 1 << index1;
      }
      return layerMask;
    }

    public int GetLayerMask(string layer0, string layer1, string layer2) {
      int layerMask = 0;
      var index0 = GetLayerIndex(layer0);
      var index1 = GetLayerIndex(layer1);
      var index2 = GetLayerIndex(layer2);      
      
      if ( index0 != -1 ) { 
        layerMask |= 1 << index0;
      }
      if ( index1 != -1 ) { 
        layerMask |= 1 << index1;
      }
      if ( index2 != -1 ) { 
        layerMask |= 1 << index2;
      }
      return layerMask;
    }

    /// <summary>
    /// Unknown names are ignored, so an empty or all-unknown list gives mask 0.
    /// </summary>
    public int GetLayerMask(params string[] layers) {
      int layerMask = 0;
      foreach (var layer in layers) {
        var idx = GetLayerIndex(layer);
        if ( idx != -1 ) {
          layerMask |= 1 << idx;
        }
      }
      return layerMask;
    }

    /// <summary>
    /// Given a layer number, returns the name of the layer or an empty string if the layer is not found.
    /// </summary>
    public string GetLayerName(int index) {
      if (_indexToName.TryGetValue(index, out var result)) {
        return result;
      }
      return "";
    }
  }
}

/*
 * Obsolete attribute that only stores asset-generation settings as properties; most flags default
 * to true, GenerateAsAbstractScript to false and the menu order to -1.
 */
namespace Quantum {
  using System;

  [Obsolete("No longer used")]
  [LastSupportedVersionAttribute("3.0")]
  public class AssetObjectConfigAttribute : Attribute {
    public Boolean GenerateAsAbstractScript { get; set; }
    public Boolean GenerateLinkingScripts { get; set; } = true;
    public Boolean GenerateAssetCreateMenu { get; set; } = true;
    public Boolean GenerateAssetResetMethod { get; set; } = true;
    public Boolean GenerateAsMainScript { get; set; } = true;
    public String CustomCreateAssetMenuName { get; set; }
    public Int32 CustomCreateAssetMenuOrder { get; set; } = -1;
    public Boolean GenerateLegacyType { get; set; } = true;
  }
}

using UnityEngine;

// The simpliest possible concrete implementation a SpriteRootMirror.
public class SimpleSpriteMirror: SpriteRootMirror {
  public Vector2 lowerLeftPixel;
  public Vector2 pixelDimensions;

  public override void Mirror(SpriteRoot s) {
    // Mirror the base members.
    base.Mirror(s);

    // Mirror its own members.
    lowerLeftPixel = (s as SimpleSprite).lowerLeftPixel;
    pixelDimensions = (s as SimpleSprite).pixelDimensions;
  }

  /// <summary>
  /// Any change to the texture area clears uvsInitialized so the UVs are recomputed; base changes
  /// are reported without touching that flag.
  /// </summary>
  public override bool DidChange(SpriteRoot s) {
    if (base.DidChange(s))
      return true;
    if ((s as SimpleSprite).lowerLeftPixel != lowerLeftPixel) {
      s.uvsInitialized = false;
      return true;
    }
    if ((s as SimpleSprite).pixelDimensions != pixelDimensions) {
      s.uvsInitialized = false;
      return true;
    }
    return false;
  }
}

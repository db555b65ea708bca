// Stand-in for the sprite package that SimpleSpriteMirror extends: only the members it uses.
using UnityEngine;

public class SpriteRoot {
    public bool uvsInitialized;
}

public class SimpleSprite : SpriteRoot {
    public Vector2 lowerLeftPixel;
    public Vector2 pixelDimensions;
}

//The package's base mirror holds no members of its own, so there is nothing to copy or compare
public class SpriteRootMirror {
    public virtual void Mirror(SpriteRoot s) {
    }
    public virtual bool DidChange(SpriteRoot s) {
        return false;
    }
}

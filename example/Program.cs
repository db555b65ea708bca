// Does Unity's part for the game's scripts, and no more: fills a MunerisBehaviour's inspector fields,
// sends it Start, a few seconds of Update frames and a pause; then, as the sprite package's editor
// does, mirrors a sprite, moves it and asks whether it changed.
using System;
using System.Threading;
using UnityEngine;

Application.persistentDataPath = AppContext.BaseDirectory.TrimEnd('/');
MunerisBehaviour behaviour = new MunerisBehaviour { appVersion = "1.0.0" };
behaviour.androidSettings.bundleId = "com.example.game";
behaviour.androidSettings.appKey = "example-key";
Muneris.Manager.SetServerURL(args[0]);

behaviour.SendMessage("Start");
for (int frame = 0; frame < 180; frame++) {
    behaviour.SendMessage("Update");
    Thread.Sleep(16);
}
behaviour.SendMessage("OnApplicationPause", true);
//A paused app runs on a moment, long enough for its last request to go out
Thread.Sleep(500);

SimpleSprite sprite = new SimpleSprite { lowerLeftPixel = new Vector2(0, 0), pixelDimensions = new Vector2(32, 32), uvsInitialized = true };
SimpleSpriteMirror mirror = new SimpleSpriteMirror();
mirror.Mirror(sprite);
sprite.lowerLeftPixel = new Vector2(32, 0);
Console.WriteLine("Sprite moved, DidChange: " + mirror.DidChange(sprite) + ", uvsInitialized: " + sprite.uvsInitialized);

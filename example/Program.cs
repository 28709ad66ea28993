/*
 * Starts the add-on as the game's plug-in loader would and reads commands from standard input, one
 * a line, playing the game and the player. After each command it prints what the add-on did.
 * Plug-in ids given as arguments count as already loaded, for the conflict check.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using RenraDex.Watch;
using UnityEngine;
using UnityEngine.InputSystem;

// Runs the add-on inside a scripted round and turns each line from standard input into one game or
// player action. Most commands change the Scene and then run frames through Scene.Frames, so the
// plug-in's per-frame work happens before Report. Report prints only the log lines and chat text
// added since the last report, plus the local player's state, the spectate camera's last shot and
// what the panel shows. Bad or missing arguments print a message and the loop goes on.
const string Help = @"Commands:
  frames N               run N frames (60 a second)
  key NAME               press and release a key (F1, F2, F3, F4, Z, X, Tab, ...)
  scroll N               scroll the mouse wheel by N
  kill [NAME]            you (default) or another player die; you then spectate the first living player
  revive [NAME]          a player (default: you) lives again
  spectate NAME          switch the spectated player
  move NAME outside|inside|ship
  speak NAME on|off      a player starts or stops speaking
  obstruct               put a pillar between the camera and the watched player
  chat open | chat type TEXT | chat send | say TEXT (all three)
  hear NAME TEXT         a line arrives from another dead client
  talk NAME TEXT         a living player's ordinary chat line
  end [SCRAP]            the round ends: stats filled, results screen cued
  penalty                the company fines the crew
  nextday                pass to the next day
  set SECTION KEY VALUE  write a setting into the .cfg and reload it
  plugins                list the plug-ins already loaded
  reload                 load the plug-in again (after changing the loaded list)
  loaded ID              count a plug-in id as loaded
  break                  the game's results screen loses its parts (the next end throws)
  newhud                 the game builds a new HUD
  help | quit";

var scene = new Scene(Path.Combine("BepInEx", "config"), args);
// Two frames run before the first report, so it shows the plug-in after it has had frames to run.
scene.Frames(2);
// logSeen counts the log lines already printed and chatSeen keeps the chat text last printed, so
// each report shows only what is new.
int logSeen = 0; string chatSeen = "";
Report();
Console.WriteLine("Type help for the commands.");
string line;
while ((line = Console.ReadLine()) != null) {
    // At most three words are kept, so the last keeps its inner spaces: "hear Alice see you" gives
    // hear, Alice and "see you". Empty words from repeated spaces are dropped.
    var words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    // rest is everything after the first space, so say types the whole sentence.
    var rest = line.Trim().Split(' ', 2).ElementAtOrDefault(1) ?? "";
    try {
        // A case ending in break goes on to Report; a case ending in continue prints its own
        // output, or nothing, and skips it.
        switch (words[0].ToLowerInvariant()) {
            case "help": Console.WriteLine(Help); continue;
            case "quit": case "exit": return;
            case "frames": scene.Frames(int.Parse(words[1])); break;
            case "key": scene.Press(Enum.Parse<Key>(words[1], true)); break;
            case "scroll": Mouse.current.scroll.Set(new Vector2(0, float.Parse(words[1]))); scene.Frames(1); break;
            // Naming a player only marks that player dead and uncontrolled; the camera hand-over
            // in Scene.Kill happens only for the local player.
            case "kill" when words.Length > 1: var victim = Player(words[1]); victim.isPlayerDead = true; victim.isPlayerControlled = false; scene.Frames(1); break;
            case "kill": scene.Kill(); scene.Frames(1); break;
            case "revive": scene.Revive(words.Length > 1 ? Player(words[1]) : scene.me); scene.Frames(1); break;
            case "spectate": scene.me.spectatedPlayerScript = Player(words[1]); scene.Frames(1); break;
            case "move": scene.Move(Player(words[1]), words[2]); scene.Frames(30); break;
            // Twenty frames let the voice ring's smoothing settle; at 60 frames a second it passes
            // half brightness after about four frames.
            case "speak": Player(words[1]).voicePlayerState.IsSpeaking = words[2] == "on"; scene.Frames(20); break;
            case "obstruct": scene.Obstruct(); scene.Frames(60); break;
            case "chat" when words.Length > 1 && words[1] == "open": scene.hud.EnableChat_performed(default); scene.Frames(1); break;
            case "chat" when words.Length > 2 && words[1] == "type": scene.hud.chatTextField.text = words[2]; break;
            case "chat" when words.Length > 1 && words[1] == "send": scene.hud.SubmitChat_performed(default); scene.Frames(1); break;
            case "say": scene.Type(rest); scene.Frames(1); break;
            case "hear": scene.FromClient(Player(words[1]), ChatProtocol.Kind.ChatRequest, words.ElementAtOrDefault(2) ?? ""); scene.Frames(1); break;
            case "talk": scene.hud.AddChatMessage(words.ElementAtOrDefault(2) ?? "", Player(words[1]).playerUsername); scene.Frames(1); break;
            // Without a figure the crew collects 420 scrap, shown against the level's 900 as 420 /
            // 900; 480 frames, eight seconds at 60 a second, let the report play past its grade
            // stamp.
            case "end": scene.EndRound(words.Length > 1 ? int.Parse(words[1]) : 420); scene.Frames(480); break;
            case "penalty": scene.hud.ApplyPenalty(scene.players.Count(p => p.isPlayerDead), 0); scene.Frames(60); break;
            case "nextday": scene.NextDay(); scene.Frames(1); break;
            // Splitting into four words keeps spaces inside VALUE.
            case "set": var parts = line.Trim().Split(' ', 4, StringSplitOptions.RemoveEmptyEntries); scene.Set(parts[1], parts[2], parts[3]); scene.Frames(1); break;
            case "plugins": Console.WriteLine("Loaded: " + (Chainloader.PluginInfos.Count == 0 ? "(none)" : string.Join(", ", Chainloader.PluginInfos.Keys))); continue;
            case "loaded": Chainloader.PluginInfos[words[1]] = new BepInEx.PluginInfo(); continue;
            case "reload": scene.LoadPlugin(); scene.Frames(1); break;
            case "break": scene.hud.statsUIElements = null; continue;
            case "newhud": scene.BuildHud(); scene.Frames(1); break;
            default: Console.WriteLine("Unknown command; type help."); continue;
        }
    } catch (Exception ex) when (ex is FormatException or IndexOutOfRangeException or ArgumentException or NullReferenceException) {
        // Missing words throw IndexOutOfRangeException, bad numbers FormatException, unknown key
        // or player names ArgumentException, and commands that need an absent watched player or
        // HUD part NullReferenceException; each prints its message and skips the report.
        Console.WriteLine("Could not do that: " + ex.Message); continue;
    }
    Report();
}

// An unknown name throws ArgumentException, which the command loop catches and prints.
GameNetcodeStuff.PlayerControllerB Player(string name) => scene.Find(name) ?? throw new ArgumentException("no player " + name);

void Report() {
    foreach (var entry in ManualLogSource.Lines.Skip(logSeen)) Console.WriteLine("log   " + entry);
    logSeen = ManualLogSource.Lines.Count;
    var me = scene.me;
    Console.WriteLine($"you   {(me.isPlayerDead ? "dead, watching " + (me.spectatedPlayerScript ? me.spectatedPlayerScript.playerUsername : "nobody") : "alive")}{(me.isTypingChat ? ", chat box open" : "")}");
    // The camera line appears only while the local player is dead and after the spectate camera
    // has rendered at least once.
    if (me.isPlayerDead && scene.rendered)
        Console.WriteLine($"cam   at {scene.shotPosition} angles {scene.shotAngles} fov {scene.shotFov:0.#} near {scene.shotNear:0.###}{(scene.fillOn ? $", fill light {scene.fillIntensity:0} cd" : "")}");
    var veil = scene.hud ? scene.hud.playerScreenTexture.transform.Find("Spectator foreground") : null;
    // The veil counts as shown only while it is active and above 0.01 alpha, so a faded-out image
    // is not reported.
    if (veil && veil.gameObject.activeInHierarchy && veil.GetComponent<UnityEngine.UI.RawImage>().canvasRenderer.GetAlpha() > .01f) Console.WriteLine("veil  foreground softened around the watched player");
    var texts = scene.PanelTexts().ToList();
    if (texts.Count > 0) Console.WriteLine("panel " + string.Join(" | ", texts));
    var lit = scene.Highlighted().ToList();
    if (lit.Count > 0) Console.WriteLine("voice " + string.Join(", ", lit));
    var chat = scene.hud ? scene.hud.chatText.text : "";
    // Chat is printed only when it changed; its extra lines are indented six spaces to sit under
    // the text after the "chat  " prefix.
    if (chat != chatSeen) { Console.WriteLine("chat  " + chat.Replace("\n", "\n      ")); chatSeen = chat; }
    // The results line appears once a trigger has been set on the results animator, until nextday
    // clears it; shown or hidden tells whether the game's own screen is still active.
    if (scene.hud && scene.hud.endgameStatsAnimator && scene.hud.endgameStatsAnimator.lastTrigger != null) Console.WriteLine($"game  results screen {(scene.hud.endgameStatsAnimator.gameObject.activeSelf ? "shown" : "hidden")}");
}

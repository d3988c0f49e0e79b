// Stand-in for the game's command console (DebugCommandHandler): plain; not the real game.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class DebugCommandHandler : MonoBehaviour
{
    public class ChatCommand
    {
        public string name;
        public string description;
        public Action<bool, string[]> execute;
        public Func<bool, string, string[], List<string>> suggest;
        public Func<bool> isEnabled;
        public bool debugOnly;

        public ChatCommand(string name, string description, Action<bool, string[]> execute, Func<bool, string, string[], List<string>> suggest, Func<bool> isEnabled, bool debugOnly)
        {
            this.name = name;
            this.description = description;
            this.execute = execute;
            this.suggest = suggest;
            this.isEnabled = isEnabled;
            this.debugOnly = debugOnly;
        }
    }

    public static DebugCommandHandler instance;
    private static readonly Dictionary<string, ChatCommand> commands = new Dictionary<string, ChatCommand>(StringComparer.OrdinalIgnoreCase);
    public List<string> enemyNoVision = new List<string>();
    public int commandSuccessCount;

    private void Awake()
    {
        instance = this;
        Register(new ChatCommand("help", "Lists the commands.", (console, args) =>
        {
            foreach (ChatCommand command in commands.Values)
            {
                Reply(command.name + " - " + command.description);
            }
        }, null, () => true, false));
        Register(new ChatCommand("menu", "Goes to the main menu.", (console, args) => Go(RunManager.instance.levelMainMenu), null, () => true, false));
        Register(new ChatCommand("play", "Starts a singleplayer level.", (console, args) =>
        {
            GameManager.instance.SetGameMode(0);
            RunManager run = RunManager.instance;
            Go(run.levels[run.levelsCompleted % run.levels.Count]);
        }, null, () => true, false));
        Register(new ChatCommand("shop", "Goes to the shop.", (console, args) => Go(RunManager.instance.levelShop), null, () => !SemiFunc.MenuLevel(), false));
        Register(new ChatCommand("lobby", "Goes to the truck lobby.", (console, args) => Go(RunManager.instance.levelLobby), null, () => !SemiFunc.MenuLevel(), false));
        Register(new ChatCommand("next", "Completes the current level and goes on.", (console, args) =>
        {
            RunManager.instance.ChangeLevel(true, false);
            Reply("Now in " + RunManager.instance.levelCurrent.NarrativeName + ".");
        }, null, () => !SemiFunc.MenuLevel(), false));
        Register(new ChatCommand("say", "Sends a chat message.", (console, args) => ChatManager.instance.ChatSend(string.Join(" ", args)), null, () => PlayerAvatar.instance != null, false));
        Register(new ChatCommand("grab", "Presses grab (left mouse) on what the player looks at.", (console, args) =>
        {
            // Unity's Input class has no call that sets a key, so this press works only through
            // the stubbed Input, not through Unity's.
            Input.SetKey(KeyCode.Mouse0, true);
            Input.SetKey(KeyCode.Mouse0, false);
        }, null, () => PlayerAvatar.instance != null, false));
        Register(new ChatCommand("screen", "Prints each visible text and image: where it sits, its alpha and what it shows.", (console, args) =>
        {
            foreach (Graphic graphic in FindObjectsByType<Graphic>(FindObjectsSortMode.InstanceID))
            {
                string shown = graphic is TMP_Text text ? text.text : graphic is Image image && image.sprite != null ? "sprite " + image.sprite.name : null;
                float alpha = graphic.color.a;
                foreach (CanvasGroup group in graphic.GetComponentsInParent<CanvasGroup>())
                {
                    alpha *= group.enabled ? group.alpha : 1f;
                }
                if (!graphic.isActiveAndEnabled || string.IsNullOrWhiteSpace(shown) || alpha <= 0f)
                {
                    continue;
                }
                // A UI graphic sits where its outermost RectTransform below the canvas is anchored; a world one at its position.
                Canvas canvas = null;
                RectTransform outer = null;
                for (Transform t = graphic.transform; t.parent != null; t = t.parent)
                {
                    if (t.parent.GetComponent<Canvas>() is Canvas c && t is RectTransform r)
                    {
                        canvas = c;
                        outer = r;
                    }
                }
                string where = canvas == null || canvas.renderMode == RenderMode.WorldSpace
                    ? "world " + graphic.transform.position
                    : "anchor " + outer.anchorMin + " at " + outer.anchoredPosition;
                string parent = graphic.transform.parent == null ? "" : graphic.transform.parent.name + "/";
                Reply(parent + graphic.name + " alpha " + alpha.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " " + where + ": " + shown.Replace("\r", "").Replace("\n", " | "));
            }
        }, null, () => true, false));
        Register(new ChatCommand("goto", "Walks the player to stand 1.3 m in front of the named object, looking at it.", (console, args) =>
        {
            string wanted = string.Join(" ", args);
            GameObject target = Array.Find(FindObjectsByType<GameObject>(FindObjectsSortMode.InstanceID), o => o.name.StartsWith(wanted, StringComparison.OrdinalIgnoreCase));
            if (target == null)
            {
                Reply("No active object named " + wanted + ".");
                return;
            }
            // In front: on the side its face is seen from (against its forward), level on the floor.
            Vector3 at = target.transform.position;
            Transform player = PlayerAvatar.instance.transform;
            player.position = new Vector3(at.x, 0f, at.z) + Vector3.Scale(-target.transform.forward, new Vector3(1f, 0f, 1f)).normalized * 1.3f;
            Vector3 look = at - (player.position + CameraPosition.instance.playerOffset);
            CameraAim.Instance.aimX = Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg;
            CameraAim.Instance.aimY = Mathf.Clamp(-Mathf.Atan2(look.y, new Vector2(look.x, look.z).magnitude) * Mathf.Rad2Deg, -70f, 80f);
            Reply("Player now at " + player.position + ", looking at " + target.name + ".");
        }, null, () => PlayerAvatar.instance != null, false));
        Register(new ChatCommand("esc", "Opens the escape menu.", (console, args) => MenuManager.instance.PageOpen(MenuPageIndex.Escape), null, () => !SemiFunc.MenuLevel() && !MenuManager.instance.PageCheck(MenuPageIndex.Escape), false));
    }

    private static void Go(Level level)
    {
        RunManager.instance.SetLevel(level);
        Reply("Now in " + level.NarrativeName + ".");
    }

    public static void Register(ChatCommand command)
    {
        if (command != null && !string.IsNullOrWhiteSpace(command.name))
        {
            commands[command.name] = command;
        }
    }

    // A typed console line: the first word names the command, the rest are its arguments.
    public void ParseAndRunCommand(string line)
    {
        string[] words = (line ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            return;
        }
        if (!commands.TryGetValue(words[0], out ChatCommand command))
        {
            Reply("Unknown command: " + words[0]);
            return;
        }
        if (command.isEnabled != null && !command.isEnabled())
        {
            Reply("Command is not available now: " + command.name);
            return;
        }
        string[] args = new string[words.Length - 1];
        Array.Copy(words, 1, args, 0, args.Length);
        try
        {
            command.execute?.Invoke(true, args);
        }
        catch (Exception exception)
        {
            Reply("Command " + command.name + " failed: " + exception.Message);
        }
    }

    private void CommandSuccessEffect()
    {
        commandSuccessCount++;
    }

    public static void Reply(string text)
    {
        Debug.Log("[Console] " + text);
    }
}

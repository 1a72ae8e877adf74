// Stand-in for GameLink's plugin API assembly YawGLAPI (no registry serves it). It holds only what
// the Titanfall 2 plugin uses, written from the plugin's own calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace YawGLAPI
{
    /// <summary>The plugin contract GameLink loads through MEF.</summary>
    public interface Game
    {
        string PROCESS_NAME { get; }
        int STEAM_ID { get; }
        string AUTHOR { get; }
        bool PATCH_AVAILABLE { get; }
        string Description { get; }
        Stream Logo { get; }
        Stream SmallLogo { get; }
        Stream Background { get; }
        List<Profile_Component> DefaultProfile();
        LedEffect DefaultLED();
        string[] GetInputData();
        void SetReferences(IProfileManager controller, IMainFormDispatcher dispatcher);
        void Init();
        void Exit();
        void PatchGame();
        Dictionary<string, ParameterInfo[]> GetFeatures();
        Type GetConfigBody();
    }

    /// <summary>Takes the plugin's input values.</summary>
    public interface IProfileManager
    {
        void SetInput(int index, float value);
    }

    /// <summary>GameLink's main window: notices, profile parsing and the plugin's config.</summary>
    public interface IMainFormDispatcher
    {
        void ShowNotification(NotificationType type, string text);
        List<Profile_Component> JsonToComponents(string json);
        LedEffect JsonToLED(string json);
        T GetConfigObject<T>();
    }

    public enum NotificationType
    {
        INFO,
        WARNING,
    }

    /// <summary>One profile row: an input of the plugin driving one axis of the chair.</summary>
    public class Profile_Component
    {
        public int Input { get; set; }
        public string Output { get; set; }    // "pitch", "roll" or "yaw"
        public float Multiplier { get; set; } = 1f;
        public float Offset { get; set; }
        public float Smoothing { get; set; }  // 0 = none, towards 1 = slower
        public bool Inverted { get; set; }
    }

    /// <summary>The chair's LED effect of a profile.</summary>
    public class LedEffect
    {
        public string Effect { get; set; }
        public int Input { get; set; }
        public string[] Colors { get; set; }
    }
}

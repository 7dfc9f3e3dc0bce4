using UnityEngine;

namespace uLobby
{
    /// <summary>
    /// A hidden object that drives the lobby from Unity's per-frame loop.
    /// </summary>
    public class InternalHelper : MonoBehaviour
    {
        internal static InternalHelper Instance { get; private set; }

        protected void Awake()
        {
            // Keeps Update, and so the lobby, ticking while the window is unfocused.
            // DontDestroyOnLoad keeps it alive across scene loads.
            Application.runInBackground = true;
            DontDestroyOnLoad(this);
        }

        protected void Update()
        {
            Lobby._Update();
        }

        protected void OnApplicationQuit()
        {
            // A graceful disconnect with the default timeout first, then an immediate one, so the
            // connection is closed before the process exits.
            Lobby.Disconnect(Lobby._DefaultDisconnectTimeout);
            Lobby.DisconnectImmediate();
        }

        internal static void _AddOneHelper()
        {
            // Creates a helper only if none exists. Instance is set only when the helper is
            // created here.
            if (FindObjectOfType(typeof(InternalHelper)) == null)
            {
                var go = new GameObject();
                Instance = go.AddComponent<InternalHelper>();
                go.hideFlags = HideFlags.HideInHierarchy | HideFlags.HideInInspector | HideFlags.NotEditable;
            }
        }
    }
}

// Stand-in for the Unity packages the game uses: the Cinemachine camera (Unity.Cinemachine) and the
// Input System's PlayerInput. Fields hold the values the game and the plug-in read and write.
using UnityEngine;

namespace Unity.Cinemachine
{
    public struct LensSettings
    {
        public float FieldOfView;
        // Roll of the camera, in degrees.
        public float Dutch;
    }

    public class CinemachineCamera : MonoBehaviour
    {
        public LensSettings Lens;
    }

    public abstract class InputAxisControllerBase<T> : MonoBehaviour where T : class
    {
        public Il2CppSystem.Collections.Generic.List<Controller> Controllers = new();

        public class Controller
        {
            public string Name;
            public T Input;
        }
    }

    public class CinemachineInputAxisController : InputAxisControllerBase<CinemachineInputAxisController.Reader>
    {
        public class Reader
        {
            // How much of the input reaches the axis.
            public float Gain = 1f;
        }
    }
}

namespace UnityEngine.InputSystem
{
    public class PlayerInput : MonoBehaviour
    {
        public bool inputIsActive { get; private set; } = true;

        public void ActivateInput() => inputIsActive = true;
        public void DeactivateInput() => inputIsActive = false;
    }
}

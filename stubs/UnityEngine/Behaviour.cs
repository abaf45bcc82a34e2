// Stand-in for UnityEngine's Behaviour: a component that can be switched on and off.
namespace UnityEngine
{
    public class Behaviour : Component
    {
        [SerializeField]
        private bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                // Only a woken component on an active object hears about it.
                if (!Awoken || !gameObject.activeInHierarchy) return;
                if (value) Enable();
                else Disable();
            }
        }

        public bool isActiveAndEnabled => !Destroyed && m_Enabled && Awoken && gameObject.activeInHierarchy;

        internal bool Awoken;
        internal bool Started;
        private bool _enableCalled;

        internal override void Wake()
        {
            if (!Awoken)
            {
                Awoken = true;
                OnLifecycle("Awake");
                // Awake may have switched the object off or destroyed it.
                if (Destroyed || !gameObject.activeInHierarchy) return;
            }
            if (m_Enabled) Enable();
        }

        internal override void Sleep() => Disable();

        internal override void Gone()
        {
            if (Awoken) OnLifecycle("OnDestroy");
        }

        private void Enable()
        {
            if (_enableCalled) return;
            _enableCalled = true;
            OnLifecycle("OnEnable");
        }

        private void Disable()
        {
            if (!_enableCalled) return;
            _enableCalled = false;
            OnLifecycle("OnDisable");
        }

        internal virtual void OnLifecycle(string message)
        {
        }
    }
}

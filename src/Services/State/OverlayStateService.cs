using System;

namespace Solraro.App.Services.State
{
    /// <summary>
    /// Thread-safe service that manages the overlay state and notifies subscribers of changes.
    /// </summary>
    public sealed class OverlayStateService : IOverlayStateService
    {
        private readonly object _sync = new object();
        /// <summary>
        /// By default playback starts active while scanning and voice start off.
        /// </summary>
        private OverlayState _current = new OverlayState();

        /// <summary>
        /// Event raised when the overlay state changes.
        /// </summary>
        public event EventHandler<OverlayState> StateChanged;

        /// <summary>
        /// Gets the current overlay state.
        /// </summary>
        public OverlayState CurrentState
        {
            get
            {
                lock (_sync)
                {
                    // OverlayState is an immutable record, so the returned reference stays valid
                    // after the lock is released.
                    return _current;
                }
            }
        }

        /// <summary>
        /// Sets whether OCR scanning is enabled.
        /// </summary>
        /// <param name="enabled">True to enable scanning, false to disable.</param>
        public void SetScanEnabled(bool enabled)
        {
            Update(state => state with { IsScanEnabled = enabled });
        }

        /// <summary>
        /// Sets whether playback is active.
        /// </summary>
        /// <param name="isActive">True if playback is active, false otherwise.</param>
        public void SetPlaybackActive(bool isActive)
        {
            Update(state => state with { IsPlaybackActive = isActive });
        }

        /// <summary>
        /// Sets whether voice features are enabled.
        /// </summary>
        /// <param name="enabled">True to enable voice features, false to disable.</param>
        public void SetVoiceEnabled(bool enabled)
        {
            Update(state => state with { IsVoiceEnabled = enabled });
        }

        private void Update(Func<OverlayState, OverlayState> updater)
        {
            OverlayState snapshot;

            lock (_sync)
            {
                var updated = updater(_current);
                // Records compare by value, so a setter that leaves every flag unchanged returns
                // here and raises no StateChanged event.
                if (updated == _current)
                {
                    return;
                }

                _current = updated;
                // The snapshot is taken inside the lock, so each event carries the state this call
                // produced even if another thread updates right after.
                snapshot = _current;
            }

            // The event is raised outside the lock so that handlers which read CurrentState or
            // call a setter cannot deadlock. Handlers may run on any thread that calls a setter.
            this.StateChanged?.Invoke(this, snapshot);
        }
    }
}

namespace Solraro.App.Services.Hotkeys
{
    /// <summary>
    /// Rilevamento pulsanti mouse via polling (edge detection). Il suppress serve ad ignorare
    /// gli edge nel breve intervallo in cui l'utente sta ancora rilasciando il click sul descrittore.
    /// </summary>
    public static class MouseButtonPollEdges
    {
        public readonly record struct EdgePollResult(
            bool FireXButton1,
            bool FireXButton2,
            bool WasDown1,
            bool WasDown2);

        /// <summary>
        /// Fires only on an up-to-down transition. For example, wasDown false and now down fires,
        /// while down on both polls does not.
        /// </summary>
        public static EdgePollResult Evaluate(
            bool xButton1Down,
            bool xButton2Down,
            bool wasDown1,
            bool wasDown2,
            bool suppressEdgesDuringRegistration)
        {
            if (suppressEdgesDuringRegistration)
            {
                // Current states are still recorded while suppressed, so a button held through
                // registration does not fire when suppression ends.
                return new EdgePollResult(false, false, xButton1Down, xButton2Down);
            }

            var e1 = xButton1Down && !wasDown1;
            var e2 = xButton2Down && !wasDown2;
            return new EdgePollResult(e1, e2, xButton1Down, xButton2Down);
        }
    }
}

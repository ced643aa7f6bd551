/*
 * Turns the traffic messages along the active route into a selection layer and reads them aloud
 * with text-to-speech. A timer and explicit calls to Request query an online portal using the
 * active route and the current location. The result replaces the shown selection, and the messages
 * are spoken, interrupting any speech still running. The active route is set through
 * SetActiveRoute or picked up from data-change notifications. Init must run before the first
 * StauLayer is constructed, because the constructor passes StauMapEx to the base class, which
 * reads its bounding box.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brinorel.MapEngine.Skia;
using LanraVia;
using LanraVia.Db;
using LanraVia.Geo;
using LanraVia.Portal;
using LanraVia.Portal.Traffic;
using LanraVia.Qmv;
using Xamarin.Essentials;

namespace Brinorel.MapEngine.Layer
{
    public class StauLayer : SelectionLayer
    {
        private RouteEx _activeRoute;
        private Coordinate _location;

        private Timer _timer;
        private IOnlinePortal _stauClass;
        private CancellationTokenSource _speechCancelSource;
        private Selection _selection;
        private string _buttonIcon;

        public static IMarkEx StauMapEx { get; private set; }

        public static void Init(int defaultstauflags)
        {
            StauMapEx = new MapEx(new MapItem() { Name = "Staus deutsche Autobahnen", Flags = int.MinValue, TempFlags = defaultstauflags, Layer = 1000 },  null);
        }

        public StauLayer() : base(StauMapEx)
        {
            _stauClass = new Autobahn();

            // Marks this layer as not hit-testable, so FindAt returns before adding anything.
            _dontFindMe = true;

            // The first query runs after 5 seconds and then every 600000 ms, which is every 10
            // minutes.
            _timer = new Timer(TimerProc, null, 5000, 600000);

            DataChangedNotifier.OnDataChanged += DataChangedNotifier_OnDataChanged;

        }


        /// <summary>
        /// Unsubscribing from the static event stops the notifier from keeping this layer alive and
        /// from calling it after disposal.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            StopTalking();
            _timer.Dispose();

            DataChangedNotifier.OnDataChanged -= DataChangedNotifier_OnDataChanged;
        }


        /// <summary>
        /// Only a notification whose first mark is the active route changes _activeRoute; unlike
        /// SetActiveRoute, running speech is not stopped here.
        /// </summary>
        private void DataChangedNotifier_OnDataChanged(WhatsChanging whatchanged, Selection selection)
        {
            var rt = selection.FirstOrDefault();
            if (rt != null && rt.IsActiveRoute())
                _activeRoute = (RouteEx)rt;
        }

        private void StopTalking()
        {
            if (_speechCancelSource != null)
            {
                _speechCancelSource.Cancel();
                _speechCancelSource.Dispose();
                _speechCancelSource = null;
            }
        }
        public void SetActiveRoute(RouteEx routex)
        {
            _activeRoute = routex;
            StopTalking();
        }
        public void SetLocation(Coordinate coo)
        {
            _location = coo;
        }

        
        /// <summary>
        /// haschanged is true on the first call and whenever HasMessages flips between calls, so
        /// callers can redraw the button only when needed.
        /// </summary>
        public string ButtonIcon(out bool haschanged)
        {
            var newicon = HasMessages ? "124-stau" : "124-grey-stau";
            haschanged = newicon != _buttonIcon;
            _buttonIcon = newicon;
            return _buttonIcon;
        }

        public bool HasMessages { get { return _selection?.Count > 0; } }

        private async void TimerProc(object state)
        {
            await Request(true);
        }

        /// <summary>
        /// Does nothing without an active route, even when silent is false. With more than one
        /// message, a count header comes first and then each message's info line; a single message
        /// is read without the header. With no messages and silent false, the error text or the "no
        /// messages" text is spoken.
        /// </summary>
        public async Task Request(bool silent)
        {
            if (_activeRoute == null)
                return;
            var job = new SearchJob() { Tag = _activeRoute, Center = _location };
            var result = await _stauClass.Search(job);

            _selection = new Selection(result.Marks);

            LayerExtentsWgs = _selection.BoundingBox;
            SetNewSelection(_selection);

            var text = string.Empty;
            if (HasMessages)
            {
                if (_selection.Count > 1)
                    text = string.Format(LanraVia.Localization.AppResources.Messages, _selection.Count);

                foreach (var m in _selection)
                    HelperX.AddLine(ref text, m.Mark.Info);
            }
            else if (!silent)
            {
                if (result.HasError)   text = result.ErrorMessage;
                else if (_activeRoute != null) text = LanraVia.Localization.AppResources.NoMessagesOnRoute;
                else if (!silent) text = LanraVia.Localization.AppResources.NoActiveRoute;

            }
            // With silent true and no messages the text stays empty, so Speak only cancels earlier
            // speech.
            Speak(text);
        }
        /// <summary>
        /// A fresh token source is created for every call, so the next Speak, SetActiveRoute or
        /// Dispose can cancel this utterance.
        /// </summary>
        async Task Speak(string message)
        {
            StopTalking();

            _speechCancelSource = new CancellationTokenSource();
            CancellationToken cancellationToken = _speechCancelSource.Token;

            if (!string.IsNullOrEmpty(message))
                await TextToSpeech.SpeakAsync(message, cancellationToken);
        }
    }
}

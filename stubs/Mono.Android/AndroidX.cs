// Stands in for AndroidX.Core's NotificationCompat.Builder.
using Android.App;
using Android.Content;

namespace AndroidX.Core.App
{
    public class NotificationCompat
    {
        public class Builder
        {
            readonly Notification _notification = new Notification();

            public Builder(Context context, string channelId)
            {
                _notification.ChannelId = channelId;
            }

            public Builder SetContentTitle(string title)
            {
                _notification.Title = title;
                return this;
            }

            public Builder SetContentText(string text)
            {
                _notification.Text = text;
                return this;
            }

            public Builder SetOngoing(bool ongoing)
            {
                _notification.Ongoing = ongoing;
                return this;
            }

            /// <summary>
            /// Each Build returns this one Notification, whereas AndroidX builds a fresh one per
            /// call.
            /// </summary>
            public Notification Build() => _notification;
        }
    }
}

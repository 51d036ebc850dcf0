// Stands in for Windows.Media.Control, the system's media session service, and for the AsTask
// helper that turns its operations into tasks; Mono has neither. A session is a file that a
// browser, or a person, writes into the MediaSessions folder of the local application data folder,
// one "*.session" file each, with Name=Value lines:
//   App=chrome.exe        the app id
//   Title=视频标题
//   Artist=UP主
//   State=Playing         Playing, Paused or Stopped (also Closed, Opened, Changing)
//   Position=12.5         seconds
//   Duration=300          seconds
//   Seekable=true         whether the player takes position changes
// A missing line reads as empty, 0, false or Closed; a line that does not parse makes the session
// unreadable. The manager reads the folder each time it is asked. The controls rewrite the file and
// say whether they were taken; the file's write time is the timeline's last update, and a playing
// session's position moves on from there.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Windows.Media.Control {
    public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus { Closed, Opened, Changing, Stopped, Playing, Paused }

    public sealed class GlobalSystemMediaTransportControlsSessionManager {
        public static Task<GlobalSystemMediaTransportControlsSessionManager> RequestAsync() {
            return Task.FromResult(new GlobalSystemMediaTransportControlsSessionManager());
        }

        public IReadOnlyList<GlobalSystemMediaTransportControlsSession> GetSessions() {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MediaSessions");
            if (!Directory.Exists(folder)) return new GlobalSystemMediaTransportControlsSession[0];
            // Sorted by name, so the sessions keep one order between reads.
            return Directory.GetFiles(folder, "*.session").OrderBy(path => path, StringComparer.Ordinal)
                .Select(path => new GlobalSystemMediaTransportControlsSession(path)).ToList();
        }
    }

    public sealed class GlobalSystemMediaTransportControlsSession {
        readonly string path;

        internal GlobalSystemMediaTransportControlsSession(string path) { this.path = path; }

        public string SourceAppUserModelId { get { return SessionFile.Read(path).App; } }

        public Task<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync() {
            return Task.Run(() => {
                SessionFile file = SessionFile.Read(path);
                return new GlobalSystemMediaTransportControlsSessionMediaProperties(file.Title, file.Artist);
            });
        }

        public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo() {
            return new GlobalSystemMediaTransportControlsSessionPlaybackInfo(SessionFile.Read(path).State);
        }

        public GlobalSystemMediaTransportControlsSessionTimelineProperties GetTimelineProperties() {
            SessionFile file = SessionFile.Read(path);
            return new GlobalSystemMediaTransportControlsSessionTimelineProperties(Ticks(file.Position), Ticks(file.Duration), file.Written);
        }

        public Task<bool> TryTogglePlayPauseAsync() {
            return Change(file => file.State == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing
                ? GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused : GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing);
        }

        public Task<bool> TryPlayAsync() {
            return Change(file => GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing);
        }

        public Task<bool> TryPauseAsync() {
            // Pausing a player that is not playing leaves it as it is.
            return Change(file => file.State == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing
                ? GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused : file.State);
        }

        public Task<bool> TryChangePlaybackPositionAsync(long requestedPlaybackPosition) {
            return Task.Run(() => {
                SessionFile file = SessionFile.Read(path);
                double seconds = (double)requestedPlaybackPosition / TimeSpan.TicksPerSecond;
                // A closed or unseekable player, or a position outside the video, refuses the change.
                if (file.State == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Closed || !file.Seekable
                    || seconds < 0 || (file.Duration > 0 && seconds > file.Duration)) return false;
                file.Write(file.State, seconds);
                return true;
            });
        }

        // TimeSpan.FromSeconds rounds to milliseconds; the file's seconds are kept whole.
        static TimeSpan Ticks(double seconds) { return TimeSpan.FromTicks((long)(seconds * TimeSpan.TicksPerSecond)); }

        // A closed session has no player left to take a change.
        Task<bool> Change(Func<SessionFile, GlobalSystemMediaTransportControlsSessionPlaybackStatus> next) {
            return Task.Run(() => {
                SessionFile file = SessionFile.Read(path);
                if (file.State == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Closed) return false;
                file.Write(next(file), file.CurrentPosition());
                return true;
            });
        }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionMediaProperties {
        internal GlobalSystemMediaTransportControlsSessionMediaProperties(string title, string artist) { Title = title; Artist = artist; }
        public string Title { get; private set; }
        public string Artist { get; private set; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionPlaybackInfo {
        internal GlobalSystemMediaTransportControlsSessionPlaybackInfo(GlobalSystemMediaTransportControlsSessionPlaybackStatus status) { PlaybackStatus = status; }
        public GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus { get; private set; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionTimelineProperties {
        internal GlobalSystemMediaTransportControlsSessionTimelineProperties(TimeSpan position, TimeSpan end, DateTimeOffset updated) {
            Position = position; EndTime = end; LastUpdatedTime = updated;
        }
        public TimeSpan Position { get; private set; }
        public TimeSpan EndTime { get; private set; }
        public DateTimeOffset LastUpdatedTime { get; private set; }
    }

    // One session file: its lines in order, and the values read from them.
    sealed class SessionFile {
        string path;
        List<KeyValuePair<string, string>> lines = new List<KeyValuePair<string, string>>();
        internal string App = "", Title = "", Artist = "";
        internal GlobalSystemMediaTransportControlsSessionPlaybackStatus State;
        internal double Position, Duration;
        internal bool Seekable;
        internal DateTimeOffset Written;

        internal static SessionFile Read(string path) {
            SessionFile file = new SessionFile { path = path, Written = new DateTimeOffset(File.GetLastWriteTimeUtc(path)) };
            foreach (string line in File.ReadAllLines(path)) {
                if (line.Trim().Length == 0) continue;
                int equals = line.IndexOf('=');
                if (equals <= 0) throw new InvalidDataException(path + ": no Name=Value in \"" + line + "\"");
                string name = line.Substring(0, equals).Trim(), value = line.Substring(equals + 1).Trim();
                file.lines.Add(new KeyValuePair<string, string>(name, value));
                try {
                    switch (name) {
                        case "App": file.App = value; break;
                        case "Title": file.Title = value; break;
                        case "Artist": file.Artist = value; break;
                        case "State": file.State = (GlobalSystemMediaTransportControlsSessionPlaybackStatus)Enum.Parse(typeof(GlobalSystemMediaTransportControlsSessionPlaybackStatus), value, true); break;
                        case "Position": file.Position = double.Parse(value, CultureInfo.InvariantCulture); break;
                        case "Duration": file.Duration = double.Parse(value, CultureInfo.InvariantCulture); break;
                        case "Seekable": file.Seekable = bool.Parse(value); break;
                    }
                } catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException) {
                    throw new InvalidDataException(path + ": " + line, ex);
                }
            }
            return file;
        }

        // A playing player has moved on since the file was written, up to the video's end.
        internal double CurrentPosition() {
            if (State != GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing) return Position;
            double now = Position + Math.Max(0, (DateTimeOffset.UtcNow - Written).TotalSeconds);
            return Duration > 0 ? Math.Min(now, Duration) : now;
        }

        // Rewrites State and Position in place (adding them when missing); other lines stay as they were.
        internal void Write(GlobalSystemMediaTransportControlsSessionPlaybackStatus state, double position) {
            Dictionary<string, string> changed = new Dictionary<string, string> {
                { "State", state.ToString() }, { "Position", position.ToString("R", CultureInfo.InvariantCulture) }
            };
            List<string> text = lines.Select(line => line.Key + "=" + (changed.ContainsKey(line.Key) ? changed[line.Key] : line.Value)).ToList();
            text.AddRange(changed.Where(pair => lines.All(line => line.Key != pair.Key)).Select(pair => pair.Key + "=" + pair.Value));
            File.WriteAllLines(path, text);
        }
    }
}

namespace System {
    // The session's operations are tasks already here, so AsTask hands them on.
    public static class WindowsRuntimeSystemExtensions {
        public static Task<TResult> AsTask<TResult>(this Task<TResult> source) { return source; }
    }
}

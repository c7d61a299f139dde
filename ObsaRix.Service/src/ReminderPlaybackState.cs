/*
 * Tracks in memory how many times each reminder has been played and which reminders failed. The
 * key joins id, notice date, time, voice and play count, so changing any of these starts a fresh
 * count. CanPlay allows playback until the count reaches rm_play_count, Complete increments the
 * count, Fail blocks the key, and Synchronize drops state for keys missing from the current list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalteTra.Model;

namespace ObsaRix.Service
{
    public sealed class ReminderPlaybackState
    {
        private readonly Dictionary<string, int> _playCounts = new Dictionary<string, int>();
        private readonly HashSet<string> _failed = new HashSet<string>();

        public static string GetKey(RequiredMattersModel reminder)
        {
            return String.Join("|", new[] { reminder.rm_id, reminder.rm_notice_date, reminder.rm_notice_time, reminder.rm_voice, reminder.rm_play_count.ToString() });
        }

        public bool CanPlay(RequiredMattersModel reminder)
        {
            var key = GetKey(reminder);
            int count;
            // A play count of zero or less never plays; with a play count of 2, two Complete calls
            // bring the count to 2 and CanPlay then returns false.
            return reminder.rm_play_count > 0
                && !_failed.Contains(key)
                && (!_playCounts.TryGetValue(key, out count) || count < reminder.rm_play_count);
        }

        public void Complete(RequiredMattersModel reminder)
        {
            if (reminder.rm_play_count <= 0) return;
            var key = GetKey(reminder);
            int count;
            _playCounts.TryGetValue(key, out count);
            if (count < reminder.rm_play_count) _playCounts[key] = count + 1;
        }

        public void Fail(RequiredMattersModel reminder)
        {
            _failed.Add(GetKey(reminder));
        }

        public void Synchronize(IEnumerable<RequiredMattersModel> reminders)
        {
            var activeKeys = new HashSet<string>(reminders.Select(GetKey));
            foreach (var key in _playCounts.Keys.Where(key => !activeKeys.Contains(key)).ToList()) _playCounts.Remove(key);
            _failed.RemoveWhere(key => !activeKeys.Contains(key));
        }
    }
}

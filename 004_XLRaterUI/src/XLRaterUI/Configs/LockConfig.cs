/*
 * Holds a user name, a stored password, an entered password, a lock flag and the time of the last
 * update.
 */
using System;

namespace XLRaterUI.Configs
{
    public class LockConfig
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string EnteredPassword { get; set; }
        public DateTime UpdatedTime { get; set; }
        public bool IsLocked { get; set; }

        public LockConfig() { }
    }
}

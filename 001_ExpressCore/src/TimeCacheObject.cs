/*
 * Wraps one object with a start time and a lifetime and reports whether it is still fresh, and
 * Roll restarts the lifetime from now.
 */
using System;

namespace Express_Core
{
    public class TimeCacheObject
    {
        TimeSpan _CacheLength;
        private DateTime _Time = DateTime.Now;
        private object _Obj;
        public object Obj { get { return _Obj; } }
        public DateTime ValidUntill
        {
            get
            {
                // For example, an object created at 10:00 with a 5-minute length is valid until
                // 10:05, and a Roll at 10:03 moves that to 10:08.
                return _Time.Add(_CacheLength);
            }
        }
        public bool IsValid
        {
            get
            {
                return ValidUntill > DateTime.Now;
            }
        }
        public void Roll() { _Time = DateTime.Now; }
        public TimeCacheObject(object obj, TimeSpan cacheLength)
        {
            this._Obj = obj;
            this._CacheLength = cacheLength;
        }        
    }
}

namespace VelvoBex.Core.Enitity
{
    using System;
    using Utils;

    /// <summary>
    /// 参数类
    /// </summary>
    public class Parameters : IEquatable<Parameters>
    {
        public Parameters()
        {
            // Invariant culture keeps the "dd/MM/yyyy HH:mm:ss" layout the same on any machine
            // locale.
            T = EnvironmentUtils.GetUTCTimeCache().ToString(@"dd/MM/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            I = EnvironmentUtils.Remote_IP;
        }

        public Parameters(string action, string reserved = null) : this()
        {
            //  Change "\" to "/" is easy for read.
            A = action;

            if (reserved != null)
            {
                // For example, "dir\sub" becomes "dir/sub"; a null reserved leaves V null.
                V = reserved.Replace("\\", "/");
            }
        }

        public Parameters(string action, string reserved, DateTime time)
        {
            A = action;
            I = EnvironmentUtils.Remote_IP;
            T = time.ToString(@"dd/MM/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            if (reserved != null)
            {
                V = reserved.Replace("\\", "/");
            }
        }

        #region Properties
        /// <summary>
        /// 动作
        /// </summary>
        public string A { get; set; }

        /// <summary>
        /// 时间
        /// </summary>
        public string T { get; set; }
        
        /// <summary>
        /// IP地址
        /// </summary>
        public string I { get; set; }

        public string H { get; set; }

        public string G { get; set; }

        /// <summary>
        /// 保留字段
        /// </summary>
        public string V { get; set; }

        #endregion

        public override bool Equals(object other)
        {
            if (other == null) return false;

            if (ReferenceEquals(this, other)) return true;

            // Requires an exact type match, so a derived instance never equals a base one.
            if (other.GetType() != GetType()) return false;

            return Equals((Parameters)other);
        }

        public bool Equals(Parameters other)
        {
            if (other == null) return false;

            if (ReferenceEquals(this, other)) return true;

            // T, I, H and G are ignored, and string == compares ordinally.
            return other.A == A && other.V == V;
        }

        public override int GetHashCode()
        {
            // The hash uses V alone, so objects that are equal, and so share V, hash alike; a null
            // V gives 0.
            if (V == null) return 0;

            return StringComparer.InvariantCulture.GetHashCode(V);
        }

        public static bool operator ==(Parameters left, Parameters right)
        {
            // Static object.Equals handles a null on either side before calling the virtual
            // Equals, so null == null is true.
            return Equals(left, right);
        }

        public static bool operator !=(Parameters left, Parameters right)
        {
            return !Equals(left, right);
        }
    }
}

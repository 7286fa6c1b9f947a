using System;
using System.Text;
using System.Globalization;

namespace NorvaVio.Server
{
    /// <summary>
    /// Base class for http parameters
    /// </summary>
    public abstract class HttpParameter
    {
        /// <summary>
        /// Protected constructor
        /// </summary>
        protected HttpParameter(String name, Byte[] rawValue, ParameterSource source, Encoding defaultStringEncoding)
        {
            _name = name;
            _rawValue = rawValue;
            _source = source;
            _defaultEncoding = defaultStringEncoding;
            // A non-null encoding given here is locked in, and the defaultEncoding setter then
            // ignores every later value. Only parameters built with null accept an encoding
            // afterwards.
            if (defaultStringEncoding != null)
                encodingFixed = true;
        }

        /// <summary>
        /// Creates a new http parameter out of raw data. Guesses correct type and returns a appropriate object.
        /// </summary>
        /// <param name="paramName">Name of param</param>
        /// <param name="rawValue">Raw data</param>
        /// <param name="source">Source of param (eg post)</param>
        /// <param name="defaultStringEncoding"></param>
        /// <returns>Http parameter with correct type</returns>
        internal static HttpParameter FromRaw(String paramName, Byte[] rawValue, ParameterSource source, Encoding defaultStringEncoding)
        {
            // ASCII decoding turns each byte above 0x7F into '?', so such data never parses as a
            // number and ends up binary.
            String valueStr = Encoding.ASCII.GetString(rawValue);

            // The order matters. Int is tried before float because "12" parses as both and should
            // stay an IntParameter. A value too large for Int32, such as "3000000000", fails here
            // and becomes a FloatParameter. Each failed attempt throws, and the exception is
            // swallowed.
            try
            {
                return new IntParameter(paramName, valueStr, rawValue, source, defaultStringEncoding);
            }
            catch
            {
            }

            try
            {
                return new FloatParameter(paramName, valueStr, rawValue, source, defaultStringEncoding);
            }
            catch
            {
            }

            // Anything that is neither int nor float is kept as raw bytes.
            return new BinaryParameter(paramName, rawValue, source, defaultStringEncoding);
        }

        /// <summary>
        /// Creates a new http parameter out of a string. Guesses correct type and returns a appropriate object.
        /// </summary>
        /// <param name="paramName">Name of param</param>
        /// <param name="value">New value</param>
        /// <param name="source">Source of param (eg post)</param>
        /// <param name="defaultStringEncoding"></param>
        /// <returns>Http parameter with correct type</returns>
        internal static HttpParameter FromString(String paramName, String value, ParameterSource source, Encoding defaultStringEncoding)
        {
            // Non-ASCII characters become '?' in rawValue. A StringParameter built here therefore
            // decodes from those bytes, not from the original string.
            Byte[] rawValue = Encoding.ASCII.GetBytes(value);

            try
            {
                return new IntParameter(paramName, value, rawValue, source, defaultStringEncoding);
            }
            catch
            {
            }

            try
            {
                return new FloatParameter(paramName, value, rawValue, source, defaultStringEncoding);
            }
            catch
            {
            }

            // Unlike FromRaw, the fallback here is a string parameter, decoded with
            // defaultStringEncoding.
            return new StringParameter(paramName, rawValue, source, defaultStringEncoding);
        }

        /// <summary>
        /// Gets parameter name.
        /// </summary>
        public String name
        {
            get { return _name; }
        }

        /// <summary>
        /// Gets raw data of parameter
        /// </summary>
        public Byte[] rawValue
        {
            get { return _rawValue; }
        }

        /// <summary>
        /// Gets / Sets default string (CS_URLEncoding) encoding. Sets the encoding used to encode the value as string.
        /// </summary>
        public Encoding defaultEncoding
        {
            get
            {
                return _defaultEncoding;
            }
            set
            {
                // Re-decoding is skipped when the encoding is locked or unchanged.
                if (encodingFixed || _defaultEncoding == value)
                    return;

                _defaultEncoding = value;
                UpdateEncoding();
            }
        }

        /// <summary>
        /// Gets source (server, post...) of the parameter
        /// </summary>
        public ParameterSource source
        {
            get { return _source; }
        }

        /// <summary>
        /// Should convert param value to string.
        /// </summary>
        /// <returns>Value as string</returns>
        public abstract String ValueToString();

        /// <summary>
        /// Should update value of the object. Should be called when default encoding was updated.
        /// </summary>
        public abstract void UpdateEncoding();

        /// <summary>
        /// Converts param to string
        /// </summary>
        /// <returns></returns>
        public override String ToString()
        {
            return ValueToString();
        }

        #region private

        private String _name;
        private Byte[] _rawValue;
        private Encoding _defaultEncoding;
        private Boolean encodingFixed = false;
        private ParameterSource _source;

        #endregion
    }

    /// <summary>
    /// Http parameter type of type string
    /// </summary>
    public class StringParameter : HttpParameter
    {
        /// <summary>
        /// Creates a new string http parameter.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="rawValue"></param>
        /// <param name="source"></param>
        /// <param name="encoding"> </param>
        internal StringParameter(String name, Byte[] rawValue, ParameterSource source, Encoding encoding)
            : base(name, rawValue, source, encoding)
        {
            // With a null encoding, _value stays null until defaultEncoding is set, so value and
            // ValueToString return null until then.
            if (encoding != null)
                UpdateEncoding();
        }

        /// <summary>
        /// Gets the parameter value
        /// </summary>
        public String value
        {
            get { return _value; }
        }

        /// <summary>
        /// Converts param to string
        /// </summary>
        /// <returns>Value as string</returns>
        public override String ValueToString()
        {
            return _value;
        }

        #region private

        String _value;

        public override void UpdateEncoding()
        {
        	// This always decodes from the raw bytes, so switching encodings never stacks on an
        	// earlier decode.
        	_value = Tools.HttpTools.DecodeHttpString(Encoding.ASCII.GetString(rawValue), defaultEncoding);
        }

        #endregion
    }

    /// <summary>
    /// Http parameter type for binary data
    /// </summary>
    public class BinaryParameter : HttpParameter
    {
        /// <summary>
        /// Creates a new binary param with given rawValue as value.
        /// </summary>
        /// <param name="name">Name of parameter</param>
        /// <param name="value">Raw value of param which is interpreted as binary data.</param>
        /// <param name="source">Source of data (eg post)</param>
        /// <param name="defaultStringEncoding"></param>
        internal BinaryParameter(String name, Byte[] value, ParameterSource source, Encoding defaultStringEncoding)
            : base(name, value, source, defaultStringEncoding)
        {
        }

        /// <summary>
        /// Converts param to string
        /// </summary>
        /// <returns>Value as string</returns>
        public override String ValueToString()
        {
            // The bytes are decoded as ASCII on each call, and defaultEncoding plays no part.
            return Encoding.ASCII.GetString(rawValue);
        }

        /// <summary>
        /// Dummy function. Every time somebody wants the string value of this parameter it will be converted with ASCII.
        /// </summary>
        public override void UpdateEncoding()
        {
        }
    }

    /// <summary>
    /// Http parameter subclass wich handles int values. Throws exceptions if value is not a number.
    /// </summary>
    public class IntParameter : HttpParameter
    {
        /// <summary>
        /// Creates a new integer http parameter.
        /// </summary>
        /// <param name="name">Name of parameter</param>
        /// <param name="value">Integer value as string</param>
        /// <param name="rawValue">Raw value of parameter</param>
        /// <param name="source">Source (eg post, server) of parameter</param>
        /// <param name="defaultStringEncoding"></param>
        internal IntParameter(String name, String value, Byte[] rawValue, ParameterSource source, Encoding defaultStringEncoding)
            : base(name, rawValue, source, defaultStringEncoding)
        {
            // Parsing uses the current culture and allows surrounding whitespace and a leading
            // sign. A failure throws so FromRaw and FromString can move on to the next type.
            if (!Int32.TryParse(value, out _value))
                throw new Exception("Passed value could not be converted to int");
        }

        /// <summary>
        /// Creates a new integer http parameter.
        /// </summary>
        /// <param name="name">Name of parameter</param>
        /// <param name="rawValue">Raw value of parameter</param>
        /// <param name="source">Source (eg post, server) of parameter</param>
        /// <param name="defaultStringEncoding"></param>
        internal IntParameter(String name, Byte[] rawValue, ParameterSource source, Encoding defaultStringEncoding)
            : this(name, Encoding.ASCII.GetString(rawValue), rawValue, source, defaultStringEncoding)
        {
        }

        /// <summary>
        /// Gets int value of parameter
        /// </summary>
        public Int32 value
        {
            get { return _value; }
        }

        /// <summary>
        /// Converts param to string
        /// </summary>
        /// <returns>Int value of parameter as string</returns>
        public override String ValueToString()
        {
            return _value.ToString();
        }

        public override void UpdateEncoding()
        {
        }

        #region private

        private Int32 _value;

        #endregion
    }

    /// <summary>
    /// Http parameter subclass which handles floating point values. Throws exceptions if value is not a number.
    /// </summary>
    public class FloatParameter : HttpParameter
    {
        /// <summary>
        /// Creates a new float http parameter.
        /// </summary>
        /// <param name="name">Name of parameter</param>
        /// <param name="value">Float value as string</param>
        /// <param name="rawValue">Raw value of parameter</param>
        /// <param name="source">Source (eg post, server) of parameter</param>
        /// <param name="defaultStringEncoding"></param>
        internal FloatParameter(String name, String value, Byte[] rawValue, ParameterSource source, Encoding defaultStringEncoding)
            : base(name, rawValue, source, defaultStringEncoding)
        {
            // The culture is fixed to en-US, so "1.5" parses the same whatever the server culture.
            // NumberStyles.Float accepts exponents, so "1e3" gives 1000, but not thousands
            // separators, so "1,000" fails.
            if (!Single.TryParse(value, NumberStyles.Float, CultureInfo.GetCultureInfo("en-US"), out _value))
                throw new Exception("Passed value could not be converted to float");
        }

        /// <summary>
        /// Creates a new float http parameter.
        /// </summary>
        /// <param name="name">Name of parameter</param>
        /// <param name="rawValue">Raw value of parameter</param>
        /// <param name="source">Source (eg post, server) of parameter</param>
        /// <param name="defaultStringEncoding"></param>
        internal FloatParameter(String name, Byte[] rawValue, ParameterSource source, Encoding defaultStringEncoding)
            : this(name, Encoding.ASCII.GetString(rawValue), rawValue, source, defaultStringEncoding)
        {
        }

        /// <summary>
        /// Gets float value of parameter
        /// </summary>
        public Single value
        {
            get { return _value; }
        }

        /// <summary>
        /// Converts param to string
        /// </summary>
        /// <returns>Float value of parameter as string</returns>
        public override String ValueToString()
        {
            // Formatting uses the current thread culture, not the en-US culture used for parsing.
            return _value.ToString();
        }

        #region private

        private Single _value;

        #endregion

        public override void UpdateEncoding()
        {
        }
    }
}

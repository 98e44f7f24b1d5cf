// Stand-in for the service locator framework's options: the Option elements of one option
// package or component of the settings file.
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Lormedex.Frameworks.IOC.ServiceLocator.Interfaces;

namespace Lormedex.Frameworks.IOC.ServiceLocator.Interfaces
{
	public interface IOptions
	{
		string this[ string key] { get;}

		bool Contains( string key);

		decimal GetDecimalValue( string key);
	}
}

namespace Frameworks.IOC.ServiceLocator
{
	public class Options : IOptions
	{
		private Dictionary<string, string> _values = new Dictionary<string, string>();

		public Options( XmlElement owner)
		{
			foreach( XmlElement option in owner.GetElementsByTagName( "Option"))
				_values[ option.GetAttribute( "name")] = option.GetAttribute( "value");
		}

		public string this[ string key]
		{
			get{ return _values[ key];}
		}

		public bool Contains( string key)
		{
			return _values.ContainsKey( key);
		}

		public decimal GetDecimalValue( string key)
		{
			return decimal.Parse( _values[ key], CultureInfo.InvariantCulture);
		}
	}
}

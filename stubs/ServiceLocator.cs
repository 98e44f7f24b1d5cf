// Stand-in for the maker's service locator framework, which cannot be had here: reads the XML
// settings file, serves its option packages and creates the components that it names, each
// handed its own options.
using System;
using System.IO;
using System.Xml;
using Lormedex.Frameworks.IOC.ServiceLocator.Interfaces;

namespace Frameworks.IOC.ServiceLocator
{
	public class ServiceLocator
	{
		private static ServiceLocator _instance = null;
		private XmlDocument _settings = new XmlDocument();

		public static ServiceLocator GetInstance( string configFile)
		{
			ServiceLocator locator = new ServiceLocator();

			using( Stream stream = File.OpenRead( configFile))
				locator._settings.Load( stream);

			_instance = locator;

			return _instance;
		}

		public static ServiceLocator GetInstance()
		{
			return _instance;
		}

		public IOptions GetOptionPackage( string name)
		{
			return new Options( Find( "OptionPackage", name));
		}

		public object Discover( string name)
		{
			XmlElement component = Find( "Component", name);

			object instance = Activator.CreateInstance( Type.GetType( component.GetAttribute( "type"), true));

			instance.GetType().GetMethod( "SetOptions").Invoke( instance, new object[]{ new Options( component)});

			return instance;
		}

		private XmlElement Find( string kind, string name)
		{
			foreach( XmlElement element in _settings.DocumentElement.GetElementsByTagName( kind))
				if( element.GetAttribute( "name") == name)
					return element;

			throw new ArgumentException( kind + " not found in the settings: " + name);
		}
	}
}

using System;
using System.Globalization;
using System.Runtime.Serialization;
using Peldenor.Core.Properties;

namespace Peldenor.Core
{
	/// <summary>
	/// The exception that is thrown when an object reference is null.
	/// </summary>
	[Serializable]
	public class ObjectNullOrEmptyException : Exception
	{
		#region Member Variables

		/// <summary>
		/// Kept apart from the message so callers can tell which argument failed without parsing
		/// text; it also travels through serialization.
		/// </summary>
		private readonly string _objectName;

		#endregion

		#region ObjectName

		/// <summary>
		/// Gets the name of the object.
		/// </summary>
		/// <value>The name of the object.</value>
		public string ObjectName
		{
			get { return _objectName; }
		}

		#endregion

		#region Constuctors

		/// <overloads>
		/// <summary>
		/// Initializes a new instance of the <see cref="ObjectNullOrEmptyException"/> class.
		/// </summary>
		/// </overloads>
		/// <summary>
		/// Initializes a new instance of the <see cref="ObjectNullOrEmptyException"/> class.
		/// </summary>
		public ObjectNullOrEmptyException()
			: base(Resources.ObjectNullOrEmptyError)
		{
			// Empty rather than null, so ObjectName does not return null after this constructor.
			_objectName = string.Empty;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ObjectNullOrEmptyException"/> class with the name of the object that caused the exception.
		/// </summary>
		/// <param name="objectName">Name of the object.</param>
		public ObjectNullOrEmptyException(string objectName)
			: base(string.Format(CultureInfo.CurrentCulture, Resources.ObjectNullOrEmptyErrorFormat, objectName, string.Empty))
		{
			// The format is given an empty second argument, so no extra detail follows the object
			// name.
			_objectName = objectName;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ObjectNullOrEmptyException"/> class with the name of the object and a specified message that caused the exception.
		/// </summary>
		/// <param name="objectName">Name of the object.</param>
		/// <param name="message">The message.</param>
		public ObjectNullOrEmptyException(string objectName, string message)
			: base(string.Format(CultureInfo.CurrentCulture, Resources.ObjectNullOrEmptyErrorFormat, objectName, string.IsNullOrWhiteSpace(message) ? string.Empty : " " + message))
		{
			// A message is appended with one leading space only when it has visible text, so a
			// blank message gives the same text as the single-argument constructor.
			_objectName = objectName;
		}

		#endregion

		#region Protected Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="ObjectNullOrEmptyException"/> class with serialized data.
		/// </summary>
		/// <param name="info">The <see cref="SerializationInfo"/> object that holds the serialized data.</param>
		/// <param name="context">The <see cref="StreamingContext"/> object that contains contextual information about the source or destination.</param>
		protected ObjectNullOrEmptyException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			// The key must match the one written in GetObjectData; renaming either side stops
			// existing serialized data from loading.
			_objectName = (string) info.GetValue("_objectName", typeof (string));
		}

		#endregion

		#region GetObjectData

		/// <summary>
		/// When overridden in a derived class, sets the <see cref="SerializationInfo"/> with information about the exception.
		/// </summary>
		/// <param name="info">The <see cref="SerializationInfo"/> that holds the serialized object data about the exception being thrown.</param>
		/// <param name="context">The <see cref="StreamingContext"/> that contains contextual information about the source or destination.</param>
		/// <exception cref="ArgumentNullException">
		/// 	<paramref name="info"/> is a null reference.
		/// </exception>
		/// <exception cref="SecurityException">
		/// The caller does not have the required permission.
		/// </exception>
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			// Stored under the key that the serialization constructor reads back.
			info.AddValue("_objectName", _objectName);
		}

		#endregion
	}
}

/*
 * Holds one JSON response as read or written by Newtonsoft.Json. Each public property is bound by
 * its JsonProperty attribute to a lower-case key, and EventId maps to "event_id". Every accessor
 * only reads or writes its backing field, with no checks or conversion.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace ApiModels
{
	internal class ApiResponse
	{
		private string uuid;
		private string email;
		private string message;
		private string title;
		private string eventId;
		/// <summary>
		/// Json.NET leaves members it finds no key for untouched, so a response without "role"
		/// keeps the default 0.
		/// </summary>
		private int role;
		/// <summary>
		/// Stays null when the JSON has no "payload" key, so read entries only after a null check.
		/// </summary>
		private IDictionary<string, string> payload;

		[JsonProperty("uuid")]
		public string Uuid
		{
			// NoInlining keeps each accessor a real call for the JIT; it changes nothing about
			// what is stored.
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return uuid;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				uuid = value;
			}
		}

		[JsonProperty("email")]
		public string Email
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return email;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				email = value;
			}
		}

		[JsonProperty("message")]
		public string Message
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return message;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				message = value;
			}
		}

		[JsonProperty("title")]
		public string Title
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return title;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				title = value;
			}
		}

		/// <summary>
		/// The only key whose spelling differs from its property name, so renaming the property
		/// must keep this attribute.
		/// </summary>
		[JsonProperty("event_id")]
		public string EventId
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return eventId;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				eventId = value;
			}
		}

		[JsonProperty("role")]
		public int Role
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return role;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				role = value;
			}
		}

		[JsonProperty("payload")]
		public IDictionary<string, string> Payload
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return payload;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				payload = value;
			}
		}
	}
}

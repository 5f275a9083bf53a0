using repoInterface.dataTypes.customTickets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace repoInterface.Converters
{
	/// <summary>
	/// Gracefully convert the field Template.Config.Pin to false if it is null for whatever reason.
	/// </summary>
	public class TemplatePinConverter : JsonConverter
	{
		/// <summary>
		/// Any JSON token that is neither an object nor a boolean, or that fails to read, becomes
		/// false, so a null pin reads as no pin.
		/// </summary>
		public override bool CanConvert(Type objectType) => true;

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			try
			{
				var item = JToken.Load(reader);

				if (item.Type == JTokenType.Object)
				{ 
					// An object is read as a TemplatePin, which runs the pin-colour converter on
					// its color field.
					return item.ToObject<TemplatePin>();
				}
				
				if (item.Type == JTokenType.Boolean)
				{
					return item.ToObject<bool>();
                }
                
                return false;
				
			}
			catch
			{
				return false;
			}
		}
		
		/// <summary>
		/// Read-only converter; serialising a TemplateConfig throws NotSupportedException.
		/// </summary>
		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) 
		{
			throw new NotSupportedException();
		}
	}
	
	/// <summary>
	/// Gracefully convert the field Pin.Color for the TemplatePin class to a PinColor field. This handles three cases.
	/// Null (if it is null for whatever reason, return null).
	/// An object (return the object as a PinColor).
	/// An array (convert into a mapping array accepting the contents of the array as the default value for the mapping array).
	/// </summary>
	public class TemplatePinColorConverter : JsonConverter
	{
		public override bool CanConvert(Type objectType) => true;

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			try
			{
				var item = JToken.Load(reader);

				if (item.Type == JTokenType.Object)
				{ 
					return item.ToObject<PinColor>();
				}

				// A bare array is a fixed colour, e.g. [255,0,0] becomes one mapping whose default
				// is that colour, so DetermineColour always returns it.
				if (item.Type == JTokenType.Array)
                {
                    PinColorMapping map = new PinColorMapping
                    {
                        @default = item.ToObject<List<int>>()
                    };

                    return new PinColor
                    {
                        mapping = new List<PinColorMapping>
						{
							map
						}
                    };
				}

				// Null, other token types and malformed input all read as no colour.
				return null;

			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Read-only converter; serialising a pin colour throws NotSupportedException.
		/// </summary>
		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			throw new NotSupportedException();
		}
	}

    public class GroupJsonConverter :  JsonConverter<Group>
    {
        /// <summary>
        /// Anything that is not a JSON object, or fails to read, becomes a null group rather than
        /// an error.
        /// </summary>
        public override Group ReadJson(JsonReader reader, Type objectType, Group existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            try
            {
                var item = JToken.Load(reader);

                if (item.Type == JTokenType.Object)
                {
                    return item.ToObject<Group>();
                }

                return null;

            }
            catch
            {
                return null;
            }
        }

        public override void WriteJson(JsonWriter writer, Group value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value);
        }
    }
}

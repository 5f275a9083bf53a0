/*
 * Models custom ticket templates, tickets and viewer views as plain serialisable data, with
 * Newtonsoft converters on the pin and colour fields so that loosely shaped JSON still loads. A
 * template finds a property either at top level or inside a named module. Its top-level "Pin"
 * property's colour rule is resolved against a ticket: the ticket's value for the referenced
 * property picks a mapping entry, and otherwise the first entry with a default colour is used.
 * Tickets keep values in dictionaries keyed by property name, with module properties nested under
 * the module name, and read them back typed through GetPropertyValue.
 */
using Newtonsoft.Json;
using repoInterface.Converters;
using System;
using System.Collections.Generic;
using System.Linq;

namespace repoInterface.dataTypes.customTickets
{
    [Serializable]
    public class CustomTicketTemplate
    {
        public string _id = "";
        public string name = "";
        public string code = "";
        public bool deprecated = false;
		public List<TemplateProperty> properties;
		public List<TemplateModule> modules;
		public TemplateConfig config;
        
        private TemplateProperty GetProperty(string module, string propertyName)
        {
			// A null module means the template's top-level properties; otherwise the first module
			// whose name matches exactly is searched. A missing module or a null list yields null
			// rather than an exception.
			var propList = module == null ? properties : modules?.FirstOrDefault(mod => mod.name == module)?.properties;
            
            return propList?.FirstOrDefault(prop => prop.name == propertyName);
        }
        
        /// <summary>
        /// The template's pin is the top-level property named exactly "Pin"; it is looked up again
        /// on every access, not cached.
        /// </summary>
        private TemplateProperty DefaultPin => GetProperty(null, "Pin");
        
        public List<TemplateStatusValue> GetCustomStatusValues()
        {
            return config.status?.values;
        }
        
        /// <summary>
        /// Returns null when the template has no top-level Pin property or that property has no
        /// colour rule; otherwise the result comes from DetermineColour.
        /// </summary>
        public List<int> GetDefaultPinColor(CustomTicket ticket)
        {
            return DefaultPin?.DetermineColour(ticket);
        }
        
        /// <summary>
        /// Returns the (module, name) pair of the property that drives the pin colour, or null when
        /// the colour rule has no property reference, as happens when the colour was read from a
        /// bare JSON array by TemplatePinColorConverter.
        /// </summary>
        public Tuple<string, string> GetDefaultPinConditionalProperty()
        {
            if (DefaultPin?.color?.property is {} pinProp)
            {
                return new Tuple<string, string>(pinProp.module, pinProp.name);
            }
            return null;
        }
        
        /// <summary>
        /// A null module checks top-level properties, and a module name that no module carries
        /// gives false.
        /// </summary>
        public bool HasProperty(string moduleName, string prop) =>
            GetProperty(moduleName, prop) != null;

        public bool HasDefaultPin() => HasProperty(null, "Pin");
    }

    [Serializable]
    public class CustomTicketTemplatesList
    {
        public List<CustomTicketTemplate> templates;
    }

    public class TemplateConfig
    {
        public bool defaultView;
        public bool defaultImage;
        public bool issueProperties;
        public TemplateStatus status;
        
        /// <summary>
        /// Read through TemplatePinConverter, so this holds a TemplatePin for a JSON object, a bool
        /// for a JSON boolean, and false for anything else or on a read error; callers must check
        /// its runtime type.
        /// </summary>
        [JsonConverter(typeof(TemplatePinConverter))]
        public object pin = false;
    }

    public class TemplateStatus
    {
        public List<TemplateStatusValue> values;
        public string @default = "";
    }

    public class TemplateStatusValue
    {
        public string name = "";
        public string type = "";
    }

    public class TemplatePin
    {
		/// <summary>
		/// Read through TemplatePinColorConverter: an object becomes a PinColor as is, an array
		/// becomes a PinColor with one mapping whose default is that array, and anything else
		/// becomes null.
		/// </summary>
		[JsonConverter(typeof(TemplatePinColorConverter))]
		public PinColor color;
    }
    
    public class PinColor
    {
        public PinColorProperty property;
        public List<PinColorMapping> mapping;
    }

    public class PinColorProperty
    {
        public string module;
        public string name;
    }

    /// <summary>
    /// One entry of a colour rule: value is compared with the ticket's property value to select
    /// color, while default, when set, is the fallback colour DetermineColour returns.
    /// </summary>
    public class PinColorMapping
    {
        public List<int> @default;
        public string value;
        public List<int> color;
    }

	public class TemplateModule
    {
        public string name = "";
        public string type = "";
        public bool deprecated = false;
		public List<TemplateProperty> properties;
    }

    public class TemplateProperty
    {
        public string name = "";
        public string type = "";
        public bool readOnly;
        public bool immutable;
        public bool required;
        public object values;
        public object @default;
        public bool readOnlyOnUI;
        public bool unique;
		[JsonConverter(typeof(TemplatePinColorConverter))]
		public PinColor color;
        
        /// <summary>
        /// Resolves the colour in two steps. If a property reference exists and the ticket holds a
        /// value for it, the first mapping whose value equals that text supplies color. Otherwise
        /// the first mapping with a default supplies it, or null if there is none. Example: with
        /// mappings {value "Open", color [255,0,0]} and {default [0,0,255]}, "Open" gives
        /// [255,0,0], while "Closed" or a missing value gives [0,0,255].
        /// </summary>
        public List<int> DetermineColour(CustomTicket ticket)
        {
            if (color == null)
            {
                return null;
            }

            if (color.property is { } metadata)
            {
                // The value is requested as a string, so a stored value of another type is passed
                // as text through JSONHelper.DeserializeJson before the comparison.
                var propValue = ticket.GetPropertyValue<string>(metadata.name, metadata.module);
                if (propValue != null)
                {
                    var matchingValue = color.mapping.FirstOrDefault(map => map.value == propValue);
                    if (matchingValue != null)
                    {
                        return matchingValue.color;
                    }
                }
            }

            return color.mapping.FirstOrDefault(map => map.@default != null)?.@default;
        }
    }

	/// <summary>
	/// A view is an object containing all of the information required to set
	/// the viewer to a state usually corresponding to the micro-interactions
	/// around custom tickets.
	/// </summary>
    [Serializable]
	public class View
	{
        public string screenshot;
        public ViewCamera camera;
        public List<Clip> clippingPlanes;
        public ViewState state;

		/// <summary>
		/// A view counts as usable only when the camera has exactly three components each in up,
		/// forward and position; a missing camera or list fails the check instead of throwing.
		/// </summary>
		public bool IsValid() => camera?.up?.Count == 3 &&
                                 camera?.forward?.Count == 3 &&
                                 camera?.position?.Count == 3;
        
		public bool AreClippingPlanesPresent()
		{
			return clippingPlanes?.Count > 0;
		}
		
		/// <summary>
		/// True only when at least one plane exists and every plane's normal has exactly three
		/// components.
		/// </summary>
		public bool AreClippingPlanesValid()
		{
			return AreClippingPlanesPresent() && !clippingPlanes.Any(cp => cp.normal.Count != 3);
		}
	}

    [Serializable]
	public class ViewState
    {
        public List<GroupEntry> colored;
        public List<GroupEntry> hidden;
    }

    [Serializable]
	public class GroupEntry
    {
        public List<int> color;

		/// <summary>
		/// Read through GroupJsonConverter, so a group that is anything other than a JSON object,
		/// or that fails to read, becomes null instead of failing the whole entry.
		/// </summary>
		[JsonConverter(typeof(GroupJsonConverter))]
		public Group group;

        /// <summary>
        /// -1 is valid for 'no opacity',
        /// <para>Any other value must be between (0, 1]</para>
        /// </summary>
        public float opacity = -1;
    }

    [Serializable]
	public class Group
    {
        public string name;
        public List<Rule> rules;
    }

    [Serializable]
	public class Rule
    {
        public RulesField field;
        public string name;
        public string @operator;
        public List<object> values;
    }

	public static class RuleOperators
	{
        public static readonly string IS = "IS";
        public static readonly string IS_NOT = "IS_NOT";
        public static readonly string EQUALS = "EQUALS";
        public static readonly string NOT_EQUALS = "NOT_EQUALS";
	}

	/// <summary>
	/// Each list gathers several field names under one identity: REVIT_ID for element id and tag
	/// names, IFC_GUID for IFC GUID parameter names. The lists are static and mutable, so a change
	/// to one is seen by every reader.
	/// </summary>
	public static class FieldValues
	{
        public static readonly List<string> REVIT_ID = new List<string>
        {
            "Element ID",
            "Element ID::Value",
            "Tag",
            "Element::IfcTag"
        };

        public static readonly List<string> IFC_GUID = new List<string>
        {
            "IFC GUID",
            "Ifc::IfcGUID",
            "Element::IfcGUID",
            "IFC Parameters::IfcGUID",
            "Base Constraint::IfcGUID"
        };
	}

    [Serializable]
	public class RulesField
    {
		public string @operator;
        public List<string> values;
    }

    [Serializable]
	public class ViewCamera
    {
        public string type;
        public List<double> position;
        public List<double> forward;
        public List<double> up;
        public double size;

        /// <summary>
        /// A missing camera type counts as perspective; any other text than exactly "perspective",
        /// including other casing, does not.
        /// </summary>
        public bool IsPerspective() => type == null || type == "perspective";
    }
    
    public class TicketUpdatedEventArgs : EventArgs
    {
        /// <summary>
        /// Internal, so only code in this assembly can read which module and property the event
        /// reports.
        /// </summary>
        internal string Module { get; }
        
        internal string PropertyName { get; }
        
        public TicketUpdatedEventArgs(string module, string propertyName)
        {
            Module = module;
            PropertyName = propertyName;
        }
    }
    
    public delegate void TicketUpdateEventHandler(object source, TicketUpdatedEventArgs e);
    
    /// <summary>
    /// Custom Ticket object.
    /// This class is designed to only be serialised and deserialised,
    /// therefore, all properties should stay accessible and not folled by getters/setters.
    /// </summary>
    [Serializable]
    public class CustomTicket : ITicketModel
    {
        public string _id = "";
        public string title = "";
        public string type = "";
        public int number = -1;
        public Dictionary<string, Dictionary<string, object>> modules = new Dictionary<string, Dictionary<string, object>>();
        public Dictionary<string, object> properties = new Dictionary<string, object>();

        public event TicketUpdateEventHandler OnTicketUpdated;
        
        /// <summary>
        /// Copies title, number and both property dictionaries from another ticket. The
        /// dictionaries are shared by reference, not copied, and _id, type and event subscribers
        /// stay unchanged.
        /// </summary>
        public void SetDetails(CustomTicket ticket)
        {
            title = ticket.title;
            number = ticket.number;
            properties = ticket.properties;
            modules = ticket.modules;
        }

        /// <summary>
        /// Raises OnTicketUpdated with the module and property that changed; nothing happens when
        /// there are no subscribers.
        /// </summary>
        public void TriggerTicketPropertyUpdated(string moduleName, string propertyName)
        {
            OnTicketUpdated?.Invoke(this, new TicketUpdatedEventArgs(moduleName, propertyName));
        }

        /// <summary>
        /// Removes each handler in the invocation list, leaving the event with no listeners. The
        /// list is a snapshot array, so removing handlers during the loop does not disturb the
        /// iteration.
        /// </summary>
        public void ClearListeners()
        {
            if (OnTicketUpdated is { } ticketEvt)
            {
                foreach (var @delegate in ticketEvt.GetInvocationList())
                {
                    OnTicketUpdated -= (TicketUpdateEventHandler)@delegate;
                }
            }
        }

        /// <summary>
        /// Example: template code "ABC" and number 12 give "ABC:12".
        /// </summary>
        public string GetTemplateCodeAndNumber(string templateCode) => 
            $"{templateCode}:{number}";

        /// <summary>
        /// A null or empty module means top-level properties, while a module name missing from
        /// modules returns default at once. A stored value that is already a T is returned as is;
        /// any other non-null value is turned into text and parsed as JSON into T. Missing keys and
        /// null values give default(T).
        /// </summary>
        public T GetPropertyValue<T>(string propertyName, string module = null)
        {
            if (!string.IsNullOrEmpty(module) && !modules.ContainsKey(module))
            {
                return default;
            }
            
            var propDict = string.IsNullOrEmpty(module) ? properties : modules[module];

            if (propDict.TryGetValue(propertyName, out var propValue))
            {
                if (propValue is T matchingValue)
                {
                    return matchingValue;
                }

                if (propValue != null)
                {
                    return JSONHelper.DeserializeJson<T>(propValue.ToString());
                }
            }
            return default;
        }

        /// <summary>
        /// The default view is stored as the top-level property "Default View" and is converted to
        /// a View on every call.
        /// </summary>
        public View GetDefaultView() => GetPropertyValue<View>("Default View");
        
        /// <summary>
        /// The pin is the top-level "Pin" property read as a list of doubles; the result is null
        /// when the property is absent.
        /// </summary>
        public List<double> GetDefaultPin() => GetPropertyValue<List<double>>("Pin");
    }

    [Serializable]
    public class CustomTicketsList
    {
        public List<CustomTicket> tickets;
    }
}

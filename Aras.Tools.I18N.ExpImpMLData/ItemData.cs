using System;
using System.Collections;
using System.Xml;

namespace Aras.Tools.I18N.ExpImpMLData
{
	/// <summary>
	/// Represents a single item row from ItemType instance table
	/// </summary>
	public class ItemData
	{
	    private ItemType it;

	    /// <summary>
	    /// Both names are written as attributes on every exported Item; import later matches rows
	    /// using config_id.
	    /// </summary>
	    public static string[] RequiredProperties
	    {
            get { return ItemData.requiredItemTypeProperties; }
	    }

		static private string[] requiredItemTypeProperties = new String[] {"keyed_name", "config_id"};
		
		/// <summary>
		/// List of instance table properties with corresponding attribute values.
		/// </summary>
		Hashtable properties = new Hashtable();
		
		public ItemData(ItemType type)
		{
		    it = type;
		}

	    public object this[string propName]
		{
			get 
			{
				// A missing property returns null.
				return (string)properties[propName]; 
			}
			set 
			{
				// Values are stored as strings; assigning null throws.
				properties[propName] = value.ToString();
			}
		}

		/// <summary>
		/// Converts data to XmlNode in the format of language installation package.
		/// </summary>
		/// <param name="parentDoc">Target document.</param>
		/// <param name="supportedLanguages">List of languages supported by the database.</param>
		/// <returns>XmlNode with item data.</returns>
	    public XmlNode ToXmlNode(XmlDocument parentDoc, Hashtable supportedLanguages)
		{

			XmlNode itemNode = parentDoc.CreateNode(XmlNodeType.Element, "Item", "");
			#region write items
            // - - - - contain all required attributes
			XmlNode attrNode;
            foreach (string requiredProperty in ItemData.RequiredProperties)
			{
                attrNode = parentDoc.CreateNode(XmlNodeType.Attribute, requiredProperty, "");
                // A required property that was never set becomes an attribute with an empty value.
                attrNode.Value = (string)this.properties[requiredProperty];
                
                itemNode.Attributes.SetNamedItem(attrNode);
			}
			#region - - - - add properties with attributes
			foreach (string propertyName in it.MultilingualProperties)
			{
				XmlNode propertyNode = parentDoc.CreateNode(XmlNodeType.Element, "property", "");

				attrNode = parentDoc.CreateNode(XmlNodeType.Attribute, "__name", "");
				attrNode.Value = propertyName;
				propertyNode.Attributes.SetNamedItem(attrNode);
				
				//property attributes
				foreach (string language in supportedLanguages.Keys)
				{
					attrNode = parentDoc.CreateNode(XmlNodeType.Attribute, language, "");
					// The column name is the property name plus the language suffix, so "name"
					// with "_de" reads "name_de".
					attrNode.Value = (string)this.properties[propertyName + (string)supportedLanguages[language]];
					propertyNode.Attributes.SetNamedItem(attrNode);
				}

				itemNode.AppendChild(propertyNode);
				
			} //for each property

			return itemNode;
			#endregion - - - -
			#endregion

		}

	}
}

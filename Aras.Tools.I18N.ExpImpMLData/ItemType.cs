/*
 * Describes an item type for language import and export. It holds its name, a table of property
 * values copied from the constructor's input, and a separate list of the property names that have
 * per-language columns. The indexer reads and writes the property table as strings, and
 * InstanceData reads the instance_data entry.
 */
using System;
using System.Collections;

namespace Aras.Tools.I18N.ExpImpMLData
{
	/// <summary>
	/// ItemType properties related to language export/import
	/// </summary>
    public class ItemType
	{
        public static string[] RequiredProperties
        {
            get { return ItemType.requiredItemTypeProperties; }
        }
        
        static private string[] requiredItemTypeProperties = new String[] {"keyed_name", "config_id", "instance_data"};

        /// <summary>
        /// ItemType name
        /// </summary>
	
        private string name;
	    public string Name
	    {
            get { return name; }
	    }

        public string InstanceData
	    {
            // Throws if props had no instance_data entry, because the lookup returns null before
            // ToString is called.
            get { return properties["instance_data"].ToString(); }
	    }
        
        #region Multilingual collection

        //collection of multilingualable ItemType properties
        private ArrayList mlProperties = new ArrayList();

        /// <summary>
        /// Collection of multilingualable properties
        /// </summary>
        public ArrayList MultilingualProperties
        {
            get { return mlProperties; }
        }

        #endregion MultilingualProperties

        Hashtable properties = new Hashtable();
        
		public ItemType(string typeName, Hashtable props, System.Collections.ICollection mlProps)
		{
			//initialize properties
            name = typeName;
            // Copies the entries, so later changes to the caller's table do not reach this object.
            foreach (string propName in props.Keys)
			    properties[propName] = props[propName];

            //initialize multilingualable properties
            mlProperties = new ArrayList(mlProps);
		}

	    public object this[string propName]
		{
			get 
			{
				return (string)properties[propName]; 
			}
			set 
			{
				// Stores the value's string form, so reading it back through the cast to string
				// works.
				properties[propName] = value.ToString();
			}
		}

	}
}

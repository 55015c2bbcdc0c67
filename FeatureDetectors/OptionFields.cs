using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace FeatureDetectors
{
    /// <summary>
    /// Presents the public fields of a detector's options object as properties, so an options
    /// window's PropertyGrid can show, edit and reset them. Fields marked [Browsable(false)] are
    /// left out; values are read from and written to the very object given.
    /// </summary>
    public class OptionFields : CustomTypeDescriptor
    {
        CDetectorOptions options;

        public OptionFields(CDetectorOptions options)
        {
            this.options = options;
        }

        public override PropertyDescriptorCollection GetProperties()
        {
            return GetProperties(null);
        }

        public override PropertyDescriptorCollection GetProperties(Attribute[] attributes)
        {
            return new PropertyDescriptorCollection(options.GetType().GetFields()
                .Where(field => ((BrowsableAttribute)Attribute.GetCustomAttribute(field, typeof(BrowsableAttribute)) ?? BrowsableAttribute.Yes).Browsable)
                .Select(field => new FieldProperty(field, options))
                .ToArray());
        }

        public override object GetPropertyOwner(PropertyDescriptor pd)
        {
            return this;
        }

        /// <summary>
        /// One field, with its Category, Description and DefaultValue; Reset puts back the
        /// DefaultValue converted to the field's type.
        /// </summary>
        class FieldProperty : PropertyDescriptor
        {
            FieldInfo field;
            CDetectorOptions options;

            public FieldProperty(FieldInfo field, CDetectorOptions options)
                : base(field.Name, field.GetCustomAttributes(true).Cast<Attribute>().ToArray())
            {
                this.field = field;
                this.options = options;
            }

            public override Type ComponentType { get { return typeof(OptionFields); } }
            public override bool IsReadOnly { get { return false; } }
            public override Type PropertyType { get { return field.FieldType; } }

            public override object GetValue(object component)
            {
                return field.GetValue(options);
            }

            public override void SetValue(object component, object value)
            {
                field.SetValue(options, value);
                OnValueChanged(component, EventArgs.Empty);
            }

            object Default
            {
                get
                {
                    DefaultValueAttribute attribute = (DefaultValueAttribute)Attribute.GetCustomAttribute(field, typeof(DefaultValueAttribute));
                    return attribute == null ? null : Convert.ChangeType(attribute.Value, field.FieldType);
                }
            }

            public override bool CanResetValue(object component)
            {
                return Default != null && !Default.Equals(GetValue(component));
            }

            public override void ResetValue(object component)
            {
                SetValue(component, Default);
            }

            public override bool ShouldSerializeValue(object component)
            {
                return CanResetValue(component);
            }
        }
    }
}

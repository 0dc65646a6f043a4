/*
 * Scans a model type's public properties to build the computed functions and client-side
 * validation rules that go into DpContextInvocation.
 */
using System.Collections.Generic;
using System.Reflection;

namespace Privobex.Otter.WebApplication.Controls.DP
{
    internal struct DpModelInfo
    {
        public IEnumerable<DpComputedProperty> Computeds;
        public IEnumerable<DpValidatedProperty> Validators;

        public static DpModelInfo Get( System.Type modelType )
        {
            // For a nullable model type such as a Nullable<T> struct, the properties of the
            // underlying type are scanned.
            var modelUnderlying = System.Nullable.GetUnderlyingType( modelType ) ?? modelType;

            var comp = new List<DpComputedProperty>();
            var val = new List<DpValidatedProperty>();

            foreach ( var prop in modelUnderlying.GetProperties() )
            {
                var computed = prop.GetCustomAttribute<DpComputedAttribute>();
                if ( computed != null )
                {
                    // The expression becomes a function body; for example, "return this.A();" is
                    // emitted as "function(){return this.A();}".
                    comp.Add( new DpComputedProperty { Name = prop.Name, Computed = PrivobexLib.Util.JavaScript.Literal( "function(){" + computed.Expression + "}" ) } );
                }

                var validatorAttr = prop.GetCustomAttribute<DpValidateAttribute>();
                var validatorJson = new Dictionary<string, object>();
                // The attribute, if present, writes its own rules into validatorJson before the
                // type code is added.
                validatorAttr?.ApplyToJsonValidator( validatorJson );

                var propType = prop.PropertyType;
                if ( propType != null )
                {
                    // The type codes are int to 1, float or decimal to 2 and DateTime to 3, each
                    // with its nullable form, and bool to 4; other types such as string get no
                    // code.
                    if ( propType == typeof( int ) || propType == typeof( int? ) )
                        validatorJson["Type"] = 1;
                    else if ( propType == typeof( float ) || propType == typeof( float? ) || propType == typeof( decimal ) || propType == typeof( decimal? ) )
                        validatorJson["Type"] = 2;
                    else if ( propType == typeof( System.DateTime ) || propType == typeof( System.DateTime? ) )
                        validatorJson["Type"] = 3;
                    else if ( propType == typeof( bool ) )
                        validatorJson["Type"] = 4;
                }

                // A property gets a validator entry only if the attribute or the type code added
                // something, so an unmarked string property produces none.
                if ( validatorJson.Count > 0 )
                {
                    val.Add( new DpValidatedProperty { Name = prop.Name, Validator = validatorJson } );
                }
            }

            return new DpModelInfo
            {
                Computeds = comp,
                Validators = val,
            };
        }
    }
}

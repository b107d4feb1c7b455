/*
 * Supplies Web API help-page text: a parameter is described by its type name, shortened for System
 * types, and an action by the Text of an optional WebAPIDescription attribute.
 */
using System;
using System.Web.Http.Description;
using System.Web.Http.Controllers;
using System.Reflection;
using BxServiceBrokerWebAPIBase;

namespace BxServiceBroker
{
    public class AttributedDocumentationProvider : IDocumentationProvider
    {
        public string GetDocumentation(HttpParameterDescriptor parameterDescriptor)
        {
            // E.g. System.Int32 shows as "Int32", while a model type keeps its namespace-qualified
            // full name.
            if (parameterDescriptor.ParameterType.FullName.StartsWith("System."))
                return parameterDescriptor.ParameterType.Name;
            else
                return parameterDescriptor.ParameterType.FullName;
        }

        public string GetDocumentation(HttpActionDescriptor actionDescriptor)
        {
            // The description attribute is optional.
            object[] attrs = ((ReflectedHttpActionDescriptor)actionDescriptor).MethodInfo.GetCustomAttributes(typeof(WebAPIDescription), inherit: false);
            if (attrs.Length != 0)
            {
                return ((WebAPIDescription)attrs[0]).Text;
            }
            return "";
        }
    }
}

/*
 * Base of the reporters that dump registry keys. OutputDetails writes each RegistryItemModel as a
 * captioned property table of its values, with its path as the note, then its subkeys the same
 * way, depth first.
 */
using System.Collections.Generic;
using System.Linq;
using Diagnostics.Models;

namespace Diagnostics.Reporters
{
    internal abstract class BaseRegistryReporter
    {
        /// <summary>
        /// The caption is the value named captionProperty where the key has one, else the key's
        /// name; only the models of the list itself get captionSuffix, so "32" becomes "32-bit".
        /// </summary>
        public static void OutputDetails(ReporterContext context, IEnumerable<RegistryItemModel> models, string captionProperty = "", string captionSuffix = "")
        {
            foreach (var model in models)
            {
                OutputModel(context, model, captionProperty, captionSuffix);
            }
        }

        private static void OutputModel(ReporterContext context, RegistryItemModel model, string captionProperty, string captionSuffix)
        {
            var caption = model.Properties.Where(p => !string.IsNullOrEmpty(captionProperty) && p.name == captionProperty).Select(p => p.value).FirstOrDefault() ?? model.Key;
            var builder = context.CreatePropertyTableBuilder().SetCaption(caption + captionSuffix);
            if (model.Path != null)
            {
                builder.SetNote("Path: " + model.Path);
            }

            foreach (var property in model.Properties)
            {
                builder.AddRow(property.name, property.value);
            }
            builder.Build();

            foreach (var subKey in model.SubKeys)
            {
                OutputModel(context, subKey, captionProperty, "");
            }
        }
    }
}

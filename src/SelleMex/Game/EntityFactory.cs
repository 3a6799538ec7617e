using System;
using System.Collections.Generic;
using System.Reflection;
using Artemis;
using IniParser.Model;
using SelleMex.Data;
using SelleMex.Services;

namespace SelleMex.Game
{
	/// <summary>
	/// Builds entities by template name: an [ArtemisEntityTemplate] class of that name, else the
	/// data template templates/NAME.ini, whose sections name components (class names), whose keys
	/// set the component's fields, and whose section then goes to the component's
	/// CreatePostProcess(world, entity, component, section) before the component is added (so the
	/// systems see it complete); sections in the order of the file. The name is recorded in ACTemplate.
	/// </summary>
	public class EntityFactory : IEntityFactory
	{
		public const string TemplateFolder = "templates/";

		private readonly IBalancingFileService files;
		private readonly Dictionary<string, IniData> dataTemplates = new Dictionary<string, IniData>();

		public EntityFactory(IBalancingFileService files)
		{
			this.files = files;
		}

		public Entity CreateFromTemplate(EntityWorld entityWorld, string template, params object[] templateArgs)
		{
			Entity entity = entityWorld.CreateEntityFromTemplate(template, templateArgs);
			if (entity == null)
			{
				entity = CreateFromDataTemplate(entityWorld, template);
			}
			if (!entity.HasComponent<ACTemplate>())
			{
				entity.AddComponent(new ACTemplate { Template = template });
			}
			return entity;
		}

		private Entity CreateFromDataTemplate(EntityWorld entityWorld, string template)
		{
			IniData ini;
			if (!dataTemplates.TryGetValue(template, out ini))
			{
				string file = TemplateFolder + template + ".ini";
				if (!files.ExistsFile(file))
				{
					throw new ArgumentException("unknown entity template " + template);
				}
				ini = IniLoader.Parse(files.ReadFile(file));
				dataTemplates[template] = ini;
			}

			Entity entity = entityWorld.CreateEntity();
			foreach (var section in ini.Sections)
			{
				Type type = Type.GetType(section.SectionName + ",SelleMex");
				if (type == null || !typeof(ComponentSerializable).IsAssignableFrom(type))
				{
					throw new ArgumentException(string.Format("template {0}: {1} is no component", template, section.SectionName));
				}
				var component = (ComponentSerializable)Activator.CreateInstance(type);
				foreach (var key in section.Keys)
				{
					IniLoader.SetField(component, section.SectionName, key.KeyName, key.Value);
				}
				MethodInfo postProcess = type.GetMethod("CreatePostProcess");
				if (postProcess != null)
				{
					postProcess.Invoke(component, new object[] { entityWorld, entity, component, section });
				}
				entity.AddComponent(component);
			}
			return entity;
		}
	}
}

/*
 * Resolves renames for tags, alarms and variables, and produces address rewrite rules for process
 * channels. A tag rename looks up which device owns the tag and becomes a rename operation for
 * that device. Alarm and variable renames find their definition by id in the logic runtime's
 * registries, set the new name on the result of CreateDetachedCopy, and save it through the
 * matching service. Channel replacements pair old and new per-unit addresses for each unnamed
 * evaluation criterion bound to the channel.
 */
namespace Reporting
{
	using Admission;
	using Lab.Desktop.Domain.Components.Communication.Entities;
	using Lab.Desktop.Domain.Features.Configuration.Abstractions;
	using Lab.Desktop.Domain.Features.Configuration.Primitives;
	using Lab.Desktop.Domain.Features.Logic.Abstractions;
	using Lab.Desktop.Domain.Features.Logic.Definitions;
	using Lab.Desktop.Domain.Features.Process.Definitions;
	using Lab.Desktop.Domain.Repository;
	using Microsoft.Extensions.DependencyInjection;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;

	internal sealed partial class ConfigurationRenameService : IConfigurationRenameService
	{
		private async Task<RenameOperation> BuildTagOperationAsync(Guid tagId, string newName, CancellationToken cancellationToken)
		{
			// The scope is disposed when the method returns, so the repository resolved from it
			// lives only for this call.
			await using AsyncServiceScope scope = this.scopeFactory.CreateAsyncScope();
			IReadOnlyList<Device> devices = await scope.ServiceProvider.GetRequiredService<IConfigRepository>().GetDevicesAsync(cancellationToken);
			// If several devices hold the tag id, the first in repository order wins; if none
			// does, a Tag not-found exception is thrown.
			Device device = devices.FirstOrDefault(candidate => candidate.Tags.Any(tag => tag.Id == tagId)) ?? throw CreateNotFoundException(ConfigurationRenameKind.Tag);
			// The loaded device list is passed along so the device operation works from the same
			// snapshot.
			return await this.BuildDeviceOperationAsync(device.Id, newName, tagId, cancellationToken, devices);
		}

		private async Task SaveAlarmNameAsync(Guid alarmId, string newName, CancellationToken cancellationToken)
		{
			AlarmDefinition alarmDefinition = (((ILogicAlarmRegistry)this.logicRuntime).Alarms.FirstOrDefault(alarm => alarm.Id == alarmId) ?? throw CreateNotFoundException(ConfigurationRenameKind.Alarm)).CreateDetachedCopy();
			alarmDefinition.Name = newName;
			await this.alarmService.SaveReferenceRewriteAsync(alarmDefinition, cancellationToken);
		}

		private async Task SaveVariableNameAsync(Guid variableId, string newName, CancellationToken cancellationToken)
		{
			VariableDefinition variableDefinition = (((ILogicVariableRegistry)this.logicRuntime).Variables.FirstOrDefault(variable => variable.Id == variableId) ?? throw CreateNotFoundException(ConfigurationRenameKind.Variable)).CreateDetachedCopy();
			variableDefinition.Name = newName;
			await this.variableService.SaveVariableAsync(variableDefinition, cancellationToken);
		}

		private static IEnumerable<TagRenameRule> EnumerateChannelReplacements(ProcessModel model, ProcessChannel channel, string contextKey, string unitKey)
		{
			foreach (EvaluationDefinition evaluation in model.Evaluations)
			{
				string evaluationKey = ProcessTagAddresses.DefinitionKey(evaluation);
				// Only evaluations that their own key resolves back to, by reference, are
				// processed; any other evaluation sharing that key is skipped.
				if (!object.ReferenceEquals(ProcessTagAddresses.FindEvaluation(model, evaluationKey), evaluation))
				{
					continue;
				}
				foreach (EvaluationCriterion criterion in evaluation.Criteria)
				{
					// A criterion qualifies only when it has no name, targets this channel, and is
					// the one the context key resolves to.
					if (!string.IsNullOrWhiteSpace(criterion.Name) || criterion.ChannelId != channel.Id || !object.ReferenceEquals(ProcessTagAddresses.FindCriterion(model, evaluation, contextKey), criterion))
					{
						continue;
					}
					List<string> oldAddresses = new List<string>();
					// Old addresses use the context key and new ones use the unit key, one per
					// unit in the same order, so the two lists line up index by index for zipping.
					oldAddresses.AddRange(model.Units.Select(unit => BuildUnitAddress(model, unit, evaluationKey, contextKey)));
					List<string> newAddresses = new List<string>();
					newAddresses.AddRange(model.Units.Select(unit => BuildUnitAddress(model, unit, evaluationKey, unitKey)));
					foreach (TagRenameRule rule in ZipAddressReplacements(new ListReadOnlyWrapper<string>(oldAddresses), new ListReadOnlyWrapper<string>(newAddresses)))
					{
						yield return rule;
					}
				}
			}
		}
	}
}

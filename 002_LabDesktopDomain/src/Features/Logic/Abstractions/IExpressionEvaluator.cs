/*
 * Works on logic expressions. ReferencedAddresses lists the addresses an expression uses, Validate
 * and ValidateCondition return a nullable string, and Evaluate and EvaluateCondition compute a
 * result at the given time.
 */
using System;
using System.Collections.Generic;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace Lab.Desktop.Domain.Features.Logic.Abstractions;

public interface IExpressionEvaluator
{
    IReadOnlyList<LogicAddress> ReferencedAddresses(string expression);

    string? Validate(VariableDefinition variable);

    ExpressionEvaluation Evaluate(VariableDefinition variable, DateTimeOffset now);

    string? ValidateCondition(string condition);

    ExpressionEvaluation EvaluateCondition(string condition, DateTimeOffset now);
}

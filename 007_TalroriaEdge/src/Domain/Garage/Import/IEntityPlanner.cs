/*
 * Declares a planner that turns import input into a plan for one named entity.
 */
namespace Talroria.Edge.Domain.Garage.Import;

public interface IEntityPlanner
{
    string Entity { get; }

    ImportPlanResult Plan(ImportPlanInput input);
}

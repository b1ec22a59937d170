/*
 * Builds the GraphQL query that lists projects with their status, customer name, project manager
 * and engineering lead names, due date, labor and procurement charge numbers, both budgets,
 * customer funding, procurement spent and priority. The property is expression-bodied, so every
 * read yields a new request object and callers never share one instance.
 */
using GraphQL;
using PELSATRA.Nucleus.Data.Models;

namespace PELSATRA.Nucleus.Client.UI.GraphQL.Requests;

public class ProjectRequest
{
    public static GraphQLRequest Projects =>
        new GraphQLRequest
        {
            Query = @"
            query{
                projects{
                    name
                    createdOn
                    status{
                        name
                    }
                    customerName
                    projectManager{
                        firstName
                        lastName
                    }
                    engineeringLead{
                        firstName
                        lastName
                    }
                    dueDate
                    laborChargeNumber{
                        name
                    }
                    procurementChargeNumber{
                        name
                    }
                    laborBudget
                    procurementBudget
                    customerFunding
                    procurementSpent
                    priority{
                        name
                    }
                }
            }"
        };
}

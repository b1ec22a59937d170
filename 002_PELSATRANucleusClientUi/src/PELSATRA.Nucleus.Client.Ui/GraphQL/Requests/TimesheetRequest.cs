/*
 * Builds the GraphQL query listing timesheets with id, pay-period start and end dates and status;
 * each read of the property creates a new request.
 */
using GraphQL;
using PELSATRA.Nucleus.Data.Models;

namespace PELSATRA.Nucleus.Client.UI.GraphQL.Requests;

public class TimesheetRequest
{
    public static GraphQLRequest Timesheets =>
        new GraphQLRequest
        {
            Query = @"
            query{
                timesheets{
                    id
                    payPeriodStartDate
                    payPeriodEndDate
                    status{
                        id
                        name
                    }
                }
            }"
        };
}

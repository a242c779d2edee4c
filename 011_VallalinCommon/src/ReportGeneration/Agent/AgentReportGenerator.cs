/*
 * Builds an agent hardware report through the shared ReportGenerator. For any agent row whose
 * matching list is null or empty, it hides the CPU, GPU, RAM, HDD or network band. The visibility
 * callback runs after the template is loaded and before the report is prepared, so each
 * BeforePrint handler is attached before any band prints.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Vallalin.Common.ReportGeneration.Agent.Models;
using FastReport;
using FastReport.Data;

namespace Vallalin.Common.ReportGeneration.Agent
{
    public class AgentReportGenerator
    {
        private readonly ReportGenerator _reportGenerator;
        public AgentReportGenerator(ReportGenerator reportGenerator)
        {
            _reportGenerator = reportGenerator;
        }
        public MemoryStream GenerateReport(
            List<AgentReportModel> data,
            string dataName,
            string templateName,
            ReportFormat reportFormat)
        {
            // dataName must be the name the template uses for the agent data source, because each
            // handler looks the parent source up by that name.
            return _reportGenerator.GenerateReport(data, dataName, templateName, reportFormat, report =>
            {
                HandleBlockVisibility(
                    report, 
                    "CpuDataBand", 
                    dataName,
                    agent => agent != null && agent.CPUs != null && agent.CPUs.Count > 0);
                HandleBlockVisibility(report, 
                    "GpuDataBand", 
                    dataName,
                    agent => agent != null && agent.GPUs != null && agent.GPUs.Count > 0);
                HandleBlockVisibility(report, 
                    "RamDataBand", 
                    dataName,
                    agent => agent != null && agent.RAMs != null && agent.RAMs.Count > 0);
                HandleBlockVisibility(report, 
                    "HddDataBand", 
                    dataName,
                    agent => agent != null && agent.HDDs != null && agent.HDDs.Count > 0);
                HandleBlockVisibility(report, 
                    "NetworkDataBand", 
                    dataName,
                    agent => agent != null && agent.Networks != null && agent.Networks.Count > 0);
            });
        }

        private static void HandleBlockVisibility(
            Report report, 
            string dataBandName, 
            string parentDataSourceName, 
            Func<AgentReportModel, bool> visibilityFunc)
        {
            // A template without a band of this name is left as it is: no handler is attached and
            // no error is raised.
            if (report.FindObject(dataBandName) is FastReport.DataBand dataBand)
            {
                dataBand.BeforePrint += (sender, e) =>
                {
                    var currentDataBand = (FastReport.DataBand)sender;
                    var parentDataSource = currentDataBand.Report.GetDataSource(parentDataSourceName);
                    // The row is read again at each print, so every agent gets its own decision. A
                    // row that is not an AgentReportModel becomes null, and every predicate then
                    // hides the band.
                    var currentRow = parentDataSource.CurrentRow as AgentReportModel;
                    var isVisible = visibilityFunc.Invoke(currentRow);
                    currentDataBand.Visible = isVisible;
                };
            }
        }
    }
}

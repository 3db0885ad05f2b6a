/*
 * Holds the report's HTML as constant strings: sqlBody is the whole page shell with its styles and
 * scripts, sqlReportHeaderHTML is the title block plus two tables, and sqlReportFooter is empty.
 * Content goes into the shell at the @@BODY@@ token, and the header has its own @@NAME@@ tokens
 * for report, host and per-instance values. Any token that is not replaced shows up as literal
 * text. The script sits after @@BODY@@, so it only wires up collapsible buttons and data-tsql
 * icons that were placed in that body.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Data.SqlClient;
using System.Security.Cryptography;

namespace SQLTempo
{
    /// <summary>
    /// Only constants live here, so there is no instance state and the strings are read straight
    /// from the type.
    /// </summary>
    internal class REPORTSECTIONS
    {

        /// <summary>
        /// This is a verbatim string, so each doubled quote becomes a single quote in the output.
        /// Each collapsible button must be directly followed by its .content panel, because the
        /// click handler uses nextElementSibling. A click sets that panel's max-height to its
        /// scrollHeight: for example, 240 becomes "240px". A second click clears it, and the
        /// stylesheet's max-height of 0 hides the panel again. copyTsqlToClipboard stops the click
        /// from reaching the enclosing button, copies through a hidden temporary textarea, and
        /// ignores a copy that fails.
        /// </summary>
        public const string sqlBody = @"<html xmlns:o=""urn:schemas-microsoft-com:office:office""
			xmlns:w=""urn:schemas-microsoft-com:office:word""
			xmlns:m=""http://schemas.microsoft.com/office/2004/12/omml""
			xmlns=""http://www.w3.org/TR/REC-html40"">
			<head>
				<style>
					html {
						font-size: 12px;
						margin: 0px;
						padding: 0px;
						width: 100%;
					}
					body {
						table, th, td {
							border: 1px solid;
							border-collapse: collapse;
							font-size: 12px}
					}
					.title {
						background-color: #204C7D;
						color: white;
						font-size: 18px;
						width: 100%;
						text-align: center;
					}
					.title a {
						color: inherit;
					}
					.header {
						border-style: solid;
						border: 2px solid;
						background-color: #204C7D;
						border-color: black;
						color: white;
						font-weight: bold;
					}
					table, th, td {
					  border: 1px solid;
					  border-color: blue;
					}

					/* Apply this only to tables you want styled */
					.striped-table thead tr {
						background-color: #204C7D;					/* Header color */
						color: white;
						font-weight: bold;
					}

					/* Start alternating AFTER the header row */
					.striped-table tbody tr:nth-child(odd) {
						background-color: #ffffff;					/* White */
					}

					.striped-table tbody tr:nth-child(even) {
						background-color: #a0edf2;					/* Light Blue */
					}

					hr {
					  border: 0;
					  border-top: 1px dashed #333;
					  text-align:center;
					}
					hr:after {
					  content: '\002702';
					  display: inline-block;
					  position: relative;
					  top: -13px;
					  padding: 0 3px;
					  background: #fff;
					  color: #333;
					  font-size: 18px;
					}
					h3 {
					  margin-bottom: 0px;
					  margin-top: 2px;
					}
					.collapsible {
					  background-color: #204C7D;
					  color: white;
					  cursor: pointer;
					  padding: 8px;
					  width: 100%;
					  border: none;
					  text-align: left;
					  outline: none;
					  font-size: 15px;
					}
					.active, .collapsible:hover {
					  background-color: #555;
					}

					.collapsible:after {
					  content: '\002B';
					  color: white;
					  font-weight: bold;
					  float: right;
					  margin-left: 1px;
					}
					.active:after {
					  content: '\2212';
					}
					.content {
					  padding: 0 0px;
					  max-height: 0;
					  overflow: hidden;
					  transition: max-height 0.0s ease-out;
					  background-color: #f1f1f1;
				</style>
			</head>
			<body lang=EN-US link=""#467886"" vlink=""#96607D"" style='tab-interval:.5in;word-wrap:break-word'>
				@@BODY@@
				<script>
				// Populate each tsql icon's hover tooltip from its data-tsql attribute, instead of duplicating
				// the tsql text in a separate title attribute in the HTML source.
				var tsqlIcons = document.querySelectorAll(""[data-tsql]"");
				for (var t = 0; t < tsqlIcons.length; t++) {
					tsqlIcons[t].title = tsqlIcons[t].getAttribute(""data-tsql"");
				}

				var coll = document.getElementsByClassName(""collapsible"");
				var i;

				for (i = 0; i < coll.length; i++) {
				  coll[i].addEventListener(""click"", function() {
					this.classList.toggle(""active"");
					var content = this.nextElementSibling;
					if (content.style.maxHeight){
					  content.style.maxHeight = null;
					} else {
					  content.style.maxHeight = content.scrollHeight + ""px"";
					}
				  });
				}

				// Copies the tsql icon's data-tsql text to the clipboard when it's clicked, without toggling the
				// collapsible section it sits inside of.
				function copyTsqlToClipboard(evt, el) {
				  evt.stopPropagation();
				  var sql = el.getAttribute(""data-tsql"");
				  var textarea = document.createElement(""textarea"");
				  textarea.value = sql;
				  textarea.style.position = ""fixed"";
				  textarea.style.opacity = ""0"";
				  document.body.appendChild(textarea);
				  textarea.focus();
				  textarea.select();
				  try {
					document.execCommand(""copy"");
				  } catch (err) {}
				  document.body.removeChild(textarea);
				}
				</script>
			</body>
			</html>";
          
        public const string sqlReportHeaderHTML = @"<table class='title'>
	        <tr>
				<td>
					<div style='font-size: 22px; font-weight: bold;'>SQLTempo</div>
					<div style='font-size: 12px; font-weight: normal;'>by <a href='https://www.jordanreyes.example'>Jordan Reyes</a> &copy; 2026 - All Rights Reserved</div>
				</td>
	        </tr>
			</table></br>
			<h3>General Information</h3>
			<table class='striped-table'>
			<thead>
				<tr>
					<th>Description</th>
					<th>Value</th>
				</tr>
			</thead>
			<tbody>
	        <tr>
		        <td>Report Time:</td>
		        <td>@@REPORTTIME@@</td>
	        </tr>
	        <tr>
		        <td>Report Elapsed Time:</td>
		        <td>@@ELAPSEDTIME@@</td>
	        </tr>
	        <tr>
		        <td>Host Command Line:</td>
		        <td>@@COMMANDLINE@@</td>
	        </tr>
	        <tr>
		        <td>Host Application Version:</td>
		        <td>@@APPVERSION@@</td>
	        </tr>
	        <tr>
		        <td>Host Machine Name :</td>
		        <td>@@OSMACHINENAME@@</td>
	        </tr>
	        <tr>
		        <td>Host Description :</td>
		        <td>@@OSDESCRIPTION@@</td>
	        </tr>
			<tr>
		        <td>Host Architecture :</td>
		        <td>@@OSARCHITECTURE@@</td>
	        </tr>
			<tr>
				<td>Host Current Date/Time :</td>
				<td>@@OSCURRENTTIME@@</td>
			</tr>
			</tbody>
        </table></br>
		<h3>SQL Server / Instance Information</h3>
		<table class='striped-table'>
		<thead>
			<tr>
				<th>Server/Instance</th>
				<th>Time</th>
				<th>Time Zone</th>
				<th>Update Time</th>
				<th>Version</th>
			</tr>
		</thead>
		<tbody>
		@@SERVERROWS@@
		</tbody>
        </table></br>";

        /// <summary>
        /// The string is empty, so appending it adds no markup to the page.
        /// </summary>
        public const string sqlReportFooter = @"";
    }
}

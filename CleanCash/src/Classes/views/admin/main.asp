<html><head><title><%= Title %></title></head><body>
<h1><%= Title %></h1>
<p><a href="/admin/users">Users</a> | <a href="/admin/ports">Ports</a> | <a href="/admin/routes">Routes</a> | <a href="/admin/serversettings">Server settings</a> | <a href="/admin/logsettings">Log settings</a></p>
<h2>Units</h2>
<table border="1"><tr><th>Id</th><th>Port</th><th>Type</th><th>Firmware</th><th>Status</th><th>Storage</th></tr>
<% foreach (var unit in units) { %><tr><td><a href="/admin/detailedstatistics?unitid=<%= unit.Id %>"><%= unit.Id %></a></td><td><%= unit.Portname %></td><td><%= unit.LastUnitType %></td><td><%= unit.LastUnitVersion %></td><td><%= unit.LastMainStatus %></td><td><%= unit.LastStorageStatus %></td></tr>
<% } %></table>
<h2>Routes to missing units</h2>
<ul><% foreach (var id in missingUnitIds) { %><li><%= id %></li><% } %></ul>
<h2>Certificate</h2>
<p>Status: <%= Controller.CertificateStatus %>, valid from <%= Controller.CertificateBeginDate %> to <%= Controller.CertificateExpirationDate %></p>
<h2>Versions</h2>
<p>Server: <%= System.Reflection.Assembly.GetEntryAssembly() != null ? Controller.ServerDescription : "" %><br>API: <%= Controller.ApiDescription %><br>Runtime: <%= Controller.RuntimeVersion %></p>
<ul><% foreach (var assembly in Controller.GetAssemblies()) { %><li><%= assembly %></li><% } %></ul>
</body></html>

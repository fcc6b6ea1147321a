<html><head><title><%= Title %></title></head><body>
<h1><%= Title %></h1>
<p><a href="/admin">Start</a></p>
<table border="1">
<tr><th>Id</th><td><%= unit.Id %></td></tr>
<tr><th>Port</th><td><%= unit.Portname %></td></tr>
<tr><th>Type</th><td><%= unit.LastUnitType %></td></tr>
<tr><th>Firmware</th><td><%= unit.LastUnitVersion %></td></tr>
<tr><th>Licenses</th><td><%= unit.LicensesInstalled %></td></tr>
<tr><th>Status</th><td><%= unit.LastMainStatus %></td></tr>
<tr><th>Storage</th><td><%= unit.LastStorageStatus %></td></tr>
<tr><th>Last access</th><td><%= unit.LastAccess %></td></tr>
</table>
</body></html>

<html><head><title><%= Title %></title></head><body>
<h1><%= Title %></h1>
<p><a href="/admin">Start</a></p>
<form method="post" action="/admin/serversettings">
Port <input name="port" value="<%= httpConfig.Port %>"><br>
<input type="checkbox" name="https" value="on"<%= httpConfig.HTTPS ? " checked" : "" %>> HTTPS<br>
Certificate file <input name="certfile" value="<%= httpConfig.X509Certificate %>"> Password <input type="password" name="certPassword"><br>
<input type="checkbox" name="adminConsole" value="on"<%= httpConfig.AdminConsole ? " checked" : "" %>> Admin console<br>
Status check interval (s) <input name="statusCheckInterval" value="<%= unitDefaults.StatusCheckInterval %>"><br>
<input type="submit" value="Save">
</form>
</body></html>

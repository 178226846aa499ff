<?xml version="1.0" encoding="utf-8"?>
<!-- Shows the check_url report (url_validate/record) as one HTML table -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
	<xsl:template match="/url_validate">
		<html>
			<body>
				<table border="1">
					<tr><th>Title</th><th>URL</th><th>Status code</th><th>Status message</th><th>Last modified</th><th>Content length</th><th>Error</th></tr>
					<xsl:for-each select="record">
						<tr>
							<xsl:for-each select="*">
								<td><xsl:value-of select="."/></td>
							</xsl:for-each>
						</tr>
					</xsl:for-each>
				</table>
			</body>
		</html>
	</xsl:template>
</xsl:stylesheet>

<?xml version="1.0" encoding="utf-8"?>
<!-- Puts the items of a package's files, flattened, in the order of import: what other items refer to comes
     first (Lists, Sequences, Methods, then ItemTypes, RelationshipTypes by dependency level,
     Forms), every other type after them. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" omit-xml-declaration="yes" indent="no"/>
  <xsl:variable name="order" select="'|Variable|Identity|List|Sequence|Permission|Method|ItemType|RelationshipType|Form|'"/>

  <!-- Each file is an AML of its own; their items become one flat list. -->
  <xsl:template match="/AML">
    <xsl:variable name="items" select="Item | AML/Item"/>
    <AML>
      <xsl:for-each select="$items[contains($order, concat('|', @type, '|'))]">
        <xsl:sort select="string-length(substring-before($order, concat('|', @type, '|')))" data-type="number"/>
        <xsl:sort select="@dependencyLevel" data-type="number"/>
        <xsl:copy-of select="."/>
      </xsl:for-each>
      <xsl:copy-of select="$items[not(contains($order, concat('|', @type, '|')))]"/>
    </AML>
  </xsl:template>
</xsl:stylesheet>

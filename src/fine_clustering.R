# fine_clustering.R: the exploratory grouping that TACAnalysis runs (AnalysisType.GeneEGA / GeneExonEGA): clusters the
# samples of the input blob (only the probesets of probeset_list when given) and writes cluster_ids (0 = not
# clustered), distance_matrix, plot_coord, param_names and param_values to output_file (HDF5).
# Arguments (--name=value): input_blob, output_file, [probeset_list], and the EGA settings: max_clusters (the number
# of clusters is the one of 2..max_clusters with the best mean silhouette) and min_cluster_size (samples of smaller
# clusters are not clustered).
suppressMessages(library(rhdf5))
source(file.path(dirname(sub("^--file=", "", grep("^--file=", commandArgs(), value = TRUE))), "gene_analysis.R"))

opt <- read_args()
blob <- read_blob(opt$input_blob)
E <- blob$signals
if (!is.null(opt$probeset_list)) E <- E[rownames(E) %in% readLines(opt$probeset_list)[-1], , drop = FALSE]
if (nrow(E) < 2) stop("not enough probesets to cluster")
maxClusters <- if (is.null(opt$max_clusters)) 5 else as.integer(opt$max_clusters)
minSize <- if (is.null(opt$min_cluster_size)) 2 else as.integer(opt$min_cluster_size)

n <- ncol(E)
distances <- as.matrix(dist(t(E)))
tree <- hclust(as.dist(distances), method = "average")
silhouette <- function(clusters) {
	mean(vapply(seq_len(n), function(i) {
		same <- clusters == clusters[i] & seq_len(n) != i
		if (!any(same)) return(0)
		a <- mean(distances[i, same])
		b <- min(vapply(setdiff(unique(clusters), clusters[i]), function(k) mean(distances[i, clusters == k]), 0))
		(b - a) / max(a, b)
	}, 0))
}
ks <- 2:max(2, min(maxClusters, n - 1))
scores <- vapply(ks, function(k) silhouette(cutree(tree, k)), 0)
scores[is.na(scores)] <- -1
k <- ks[which.max(scores)]
clusters <- cutree(tree, k)
sizes <- table(clusters)
clusters[clusters %in% as.integer(names(sizes)[sizes < minSize])] <- 0L
clusters[clusters > 0] <- match(clusters[clusters > 0], unique(clusters[clusters > 0]))

pcs <- prcomp(t(E))$x
coords <- cbind(pcs, matrix(0, n, 3))[, 1:3]

out <- opt$output_file
unlink(out)
h5createFile(out)
h5write(as.integer(clusters), out, "cluster_ids")
# rhdf5 stores an R matrix transposed: write the transposes to get samples as rows
h5write(t(distances), out, "distance_matrix")
h5write(t(coords), out, "plot_coord")
h5write(c("number_of_clusters", "distance", "linkage", "mean_silhouette"), out, "param_names")
h5write(c(as.character(k), "Euclidean", "average", format(max(scores), digits = 4)), out, "param_values")
H5close()
